using System;
using System.Collections.Generic;

namespace Jalrerel.Monitor.Model {
    /// <summary>
    /// Snapshot di un misura
    /// </summary>
    [Serializable()]
    public class Snapshot {
        /// <summary>
        /// ottiene un nuovo oggetto snapshot
        /// </summary>
        public Snapshot() {
            Observations = new List<Entity>();
            // This is the time LoadSnapshot matches exactly, so it must survive saving unchanged.
            TimeStamp = DateTime.Now;
        }

        /// <summary>
        /// ottiene o imposta la data e l'ora dello snapshot
        /// </summary>
        public DateTime TimeStamp { get; set; }

        /// <summary>
        /// ottiene o imposta le entità osservate
        /// </summary>
        public List<Entity> Observations { get; set; }

        /// <summary>
        /// Ottiene il valore della proprietà di un'entità di un snapshot
        /// </summary>
        /// <param name="type">tipo dell'entità</param>
        /// <param name="index">indice delle entità dello stesso tipo</param>
        /// <param name="property">proprietà di cui ottenere il valore</param>
        /// <returns>valore della proprietà</returns>
        public object Get(EntityType type, int index, string property) {
            int i = 0;
            foreach (Entity e in Observations) {
                if (e.Type == type) {
                    // index counts only entities of the given type, so System index 0 is the
                    // machine entity.
                    if (i == index) {
                        return e.Properties[property];
                    }
                    i++;
                }
            }
            return null;
        }

        /// <summary>
        /// Comparatore di due snapshot
        /// </summary>
        public class SystemUsageComparer : IComparer<Snapshot> {
            private string property;
            private bool reversed;

            public SystemUsageComparer() { }

            /// <summary>
            /// Nome della proprietà in base al quale ordinare
            /// </summary>
            public string PropertyName {
                get { return property; }
                set { property = value; }
            }

            /// <summary>
            /// Ottiene o imposta se rovesciare l'ordine
            /// </summary>
            public bool Reversed {
                get { return reversed; }
                set { reversed = value; }
            }

            public int Compare(Snapshot x, Snapshot y) {
                double xVal, yVal;
                // Both snapshots must have a System entity with this property; otherwise Get
                // returns null and ToString throws.
                xVal = double.Parse(x.Get(EntityType.System, 0, PropertyName).ToString());
                yVal = double.Parse(y.Get(EntityType.System, 0, PropertyName).ToString());
                if (this.Reversed)
                    return yVal.CompareTo(xVal);
                else
                    return xVal.CompareTo(yVal);
            }
        }
    }
}
