using System;
using System.Collections.Generic;
using System.Diagnostics;

namespace ElteLix.AssetManagement.Library.Simulator
{
    /// <summary>
    /// Represents SNMP data object (OID leaf).
    /// </summary>
    [DebuggerDisplay("Identifier={Variable.Id}")]
    public class VariableSnmpDataObject : Lextm.SharpSnmpLib.Pipeline.ScalarObject
    {
        /// <summary>
        /// Values are handed out in the order added, one per read of Data. With three values, reads
        /// return the first, second, third, then the first again.
        /// </summary>
        private List<Lextm.SharpSnmpLib.ISnmpData> dataItems;
        private int index;

        /// <summary>
        /// Initializes a new instance of the <see cref="VariableSnmpDataObject"/> class.
        /// </summary>
        /// <param name="objectIdentifier">Identifier of the object.</param>
        public VariableSnmpDataObject(Lextm.SharpSnmpLib.ObjectIdentifier objectIdentifier)
            : base(objectIdentifier)
        {
            dataItems = new List<Lextm.SharpSnmpLib.ISnmpData>();
            index = 0;
        }

        /// <summary>
        /// Adds data to collection
        /// </summary>
        /// <param name="data"></param>
        public void AddData(Lextm.SharpSnmpLib.ISnmpData data)
        {
            dataItems.Add(data);
        }

        /// <summary>
        /// Restarts the sequence so the next read returns the first value again.
        /// </summary>
        public void Reset()
        {
            index = 0;
        }

        public override Lextm.SharpSnmpLib.ISnmpData Data
        {
            get
            {
                //when the utilisation of a printer is exceeded too many requests are sent on a simulated device, this causes the 
                //index to become too big for the next data item. It wil now start poll from data item index 0 again if that 
                //happens.

                if (index >= dataItems.Count) index = 0;
                // Each get advances the position, so anything that reads Data, even a log or a
                // debugger, shifts what the next request receives. With no values added, this
                // indexing throws.
                return dataItems[index++];
            }
            set { throw new Lextm.SharpSnmpLib.Pipeline.AccessFailureException(); }
        }
    }
}
