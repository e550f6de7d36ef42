using System.Diagnostics;

namespace ElteLix.AssetManagement.Library.Simulator
{
    /// <summary>
    /// Represents SNMP data object (OID leaf).
    /// </summary>
    [DebuggerDisplay("Identifier={Variable.Id}")]
    public class SnmpDataObject : Lextm.SharpSnmpLib.Pipeline.ScalarObject
    {
        /// <summary>
        /// Holds the single value given at construction; every read returns it unchanged.
        /// </summary>
        Lextm.SharpSnmpLib.ISnmpData data;

        /// <summary>
        /// Initializes a new instance of the <see cref="SnmpDataObject"/> class.
        /// </summary>
        /// <param name="objectIdentifier">Identifier of the object.</param>
        /// <param name="data">Data.</param>
        public SnmpDataObject(Lextm.SharpSnmpLib.ObjectIdentifier objectIdentifier, Lextm.SharpSnmpLib.ISnmpData data)
            : base(objectIdentifier)
        {
            this.data = data;
        }

        /// <summary>
        /// Gets the data.
        /// </summary>
        /// <value>The data.</value>
        /// <exception cref="Lextm.SharpSnmpLib.Pipeline.AccessFailureException"/>
        public override Lextm.SharpSnmpLib.ISnmpData Data
        {
            get { return data; }
            // The object is read-only; an SNMP set on this identifier fails with an access failure
            // error.
            set { throw new Lextm.SharpSnmpLib.Pipeline.AccessFailureException(); }
        }
    }
}
