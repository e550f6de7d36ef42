/*
 * Records a transaction as a time and a type. Both are serialized as private strings named "Time"
 * and "Type", and typed properties convert them on each access.
 */
namespace ElteLix.PrintAgent.Contracts
{
    using System;
    using System.Runtime.Serialization;

    [DataContract(Namespace="http://www.evritro.com/Beacon")]
    public class Transaction
    {
        [DataMember(IsRequired=true, Name="Time")]
        private string time;
        [DataMember(IsRequired = true, Name = "Type")]
        private string type = TransactionType.Unknown.ToString();

        public TransactionType Type
        {
            get
            {
                // Parsing ignores case, and text that names no member throws.
                return (TransactionType)Enum.Parse(typeof(TransactionType), this.type, true); 
            }
            set 
            {
                this.type = value.ToString();
            }
        }

        public DateTime Time
        {
            get
            {
                return this.time.RoundTripToDateTime();
            }
            set
            {
                this.time = value.RoundTripToString();
            }
        }
    }
}
