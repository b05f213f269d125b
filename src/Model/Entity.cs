using System;
using NETXPF.Library;

namespace Jalrerel.Monitor.Model {
    /// <summary>
    /// Tipo di entità
    /// </summary>
    [Serializable()]
    public enum EntityType {
        System,
        Process,
    }

    /// <summary>
    /// Entità monitorata
    /// </summary>
    [Serializable()]
    public class Entity {
        /// <summary>
        /// crea un nuovo oggetto Entity
        /// </summary>
        public Entity() {
            // Properties holds "cpu", "memory" and, for processes, "startTime"; it must be a type
            // the log binder accepts.
            Properties = new SerializableDictionary();
        }

        /// <summary>
        /// ottiene o imposta l'id dell'entità
        /// </summary>
        public string ID { get; set; }

        /// <summary>
        /// ottiene o imposta il nome dell'entità
        /// </summary>
        public string Name { get; set; }

        /// <summary>
        /// ottiene o imposta il tipo dell'entità
        /// </summary>
        public EntityType Type { get; set; }

        /// <summary>
        /// dizionario di proprietà dell'entità
        /// </summary>
        public SerializableDictionary Properties { get; set; }
    }

}
