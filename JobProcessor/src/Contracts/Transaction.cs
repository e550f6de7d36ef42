/*
 * Records a transaction type and time, both serialized as strings behind typed properties.
 */
using System;
using System.Runtime.Serialization;

namespace ElteLix.PrintAgent.Contracts
{
    [DataContract(Namespace = "http://www.evritro.com/Beacon")]
    public class Transaction
    {
        [DataMember(IsRequired = true, Name = "Type")]
        private string type = TransactionType.Unknown.ToString();
        public TransactionType Type
        {
            // Throws if the stored string is null or not a TransactionType name; the Unknown
            // initializer applies only to objects built in code.
            get { return (TransactionType) Enum.Parse(typeof(TransactionType), type); }
            set { type = value.ToString(); }
        }

        [DataMember(IsRequired = true, Name = "Time")]
        private string time;
        public DateTime Time
        {
            get
            {
                return time.RoundTripToDateTime();
            }
            set
            {
                time = value.RoundTripToString();
            }
        }
    }
}
