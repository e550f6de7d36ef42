/*
 * Pairs an object identifier with its parsed definition as the value stored in the directory tree.
 * Equality rests on the identifier alone, so a probe built from just an identifier finds a node
 * that holds a full definition. Formatting defers to the definition when it is a textual
 * convention.
 */
namespace ElteLix.AssetManagement.Library.Smi {
    using System.Linq;
    using System.Collections.Generic;
    using Lextm.SharpSnmpLib;
    using ElteLix.AssetManagement.Library.ExtensionMethods;

    public sealed class SmiObject : ISmiObjects, ITextualConvention {
        public SmiObject(ObjectIdentifier objectIdentifier) {
            this.ObjectIdentifier = objectIdentifier;
        }

        public SmiObject(SmiObject smiObject) {
            this.ObjectIdentifier = smiObject.ObjectIdentifier;
            this.Value = smiObject.Value;
        }

        // Overrides
        
        public override bool Equals(object obj) {
            var smiObject = obj as SmiObject;
            if (smiObject == null) {
                return false;
            }

            // Value is ignored, which lets Find match tree nodes with a value-less probe;
            // GetHashCode stays consistent by hashing the same identifier.
            return smiObject.ObjectIdentifier == this.ObjectIdentifier;
        }

        public override int GetHashCode() {
            return this.ObjectIdentifier.GetHashCode();
        }

        public override string ToString() {
            return string.Format("{0} => {1}", this.ObjectIdentifier, Value == null ? "<NULL>" : Value.GetType().Name);
        }

        // interface ISmiObjects

        IEnumerable<SmiObject> ISmiObjects.SmiObjects {
            get {
                var path = this.ObjectIdentifier.ToNumerical();

                // skip the leading _0_1_ in the object path
                for (int i = 2; i <= path.Length - 1; ++i) {
                    yield return new SmiObject(new ObjectIdentifier(path.Take(i).ToArray()));
                }
                
                yield return this;
            }
        }
        
        // Properties
        
        public ObjectIdentifier ObjectIdentifier { get; set; }
        public object Value { get; set; }

        // Textual Convention

        object ITextualConvention.Format(ISnmpData data) {
            // When Value is not a textual convention the fallback renders data.ToString().
            return (Value.As<ITextualConvention>() ?? DefaultTextualConvention.Instance).Format(data); 
        }
    }
}
