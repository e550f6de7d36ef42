/*
 * Represents one SMI object as an OID plus an attached Value. It gives the directory equality by
 * OID, so a bare probe object can find a stored node, and the list of OID prefixes that lead to
 * the object. Formatting goes through the Value's textual convention or a shared default.
 */
using System.Collections.Generic;
using System.Linq;

using Lextm.SharpSnmpLib;

using ElteLix.AssetManagement.Library.ExtensionMethods;

namespace ElteLix.AssetManagement.Library.Smi {
    public sealed class SmiObject : ISmiObjects, ITextualConvention {
        public SmiObject(ObjectIdentifier objectIdentifier) => this.ObjectIdentifier = objectIdentifier;

        public SmiObject(SmiObject smiObject) {
            this.ObjectIdentifier = smiObject.ObjectIdentifier;
            this.Value = smiObject.Value;
        }

        /// <summary>
        /// Two objects with the same OID are equal whatever their Value; GetHashCode follows the
        /// OID to stay consistent with this.
        /// </summary>
        public override bool Equals(object obj) {
            if (!(obj is SmiObject other)) {
                return false;
            }

            return other.ObjectIdentifier == this.ObjectIdentifier;
        }

        public override int GetHashCode() => this.ObjectIdentifier.GetHashCode();

        public override string ToString() => string.Format("{0} => {1}", this.ObjectIdentifier, this.Value == null ? "<NULL>" : this.Value.GetType().Name);

        IEnumerable<SmiObject> ISmiObjects.SmiObjects {
            get {
                var path = this.ObjectIdentifier.ToNumerical();
                for (var i = 2; i <= path.Length - 1; i++) {
                    yield return new SmiObject(new ObjectIdentifier(path.Take(i).ToArray()));
                }

                yield return this;
            }
        }

        /// <summary>
        /// Uses Value as the textual convention when As returns one, otherwise the shared
        /// DefaultTextualConvention instance.
        /// </summary>
        object ITextualConvention.Format(ISnmpData data) => ((this.Value.As<ITextualConvention>()) ?? DefaultTextualConvention.Instance).Format(data);

        public ObjectIdentifier ObjectIdentifier { get; set; }

        public object Value { get; set; }
    }

    /// <summary>
    /// The default textual convention, used when no textual convention has been defined for an
    /// object.  Returns the value in a human readable format.
    /// </summary>
    public class DefaultTextualConvention : ITextualConvention, ElteLix.AssetManagement.Interfaces.IXmlDocumentation {
        /// <summary>
        /// Private, so the static Instance is the only object of this type.
        /// </summary>
        private DefaultTextualConvention() {
        }

        public object Format(ISnmpData data) {
            if (data == null) {
                // Null data gives an empty string, where IntegerTextualConvention gives null.
                return string.Empty;
            }

            return data.ToString();
        }

        public System.Xml.Linq.XElement XmlDocumentation => new System.Xml.Linq.XElement("Comment", string.Format("(Default) Convert the SNMP value into data type '{0}'", "string"));

        public static DefaultTextualConvention Instance => DefaultTextualConvention.instance;

        static private DefaultTextualConvention instance = new DefaultTextualConvention();
    }
}
