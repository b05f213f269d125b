// Stand-in for the NETXPF library's SerializableDictionary: only what Jalrerel.Monitor calls.
using System;
using System.Collections;
using System.Runtime.Serialization;

namespace NETXPF.Library {
    /// <summary>
    /// Dizionario serializzabile di proprietà con chiave stringa; una chiave assente si legge null
    /// </summary>
    [Serializable()]
    public class SerializableDictionary : Hashtable {
        /// <summary>
        /// crea un dizionario vuoto
        /// </summary>
        public SerializableDictionary() { }

        /// <summary>
        /// costruttore usato dalla deserializzazione
        /// </summary>
        protected SerializableDictionary(SerializationInfo info, StreamingContext context) : base(info, context) { }
    }
}
