using System;
using System.ComponentModel.DataAnnotations;
using System.Runtime.Serialization;

namespace ElteLix.PrintAgent.Contracts
{
    [DataContract(Namespace = PrintAgentDataContract.Namespace)]
    public class Destination
    {
        [DataMember(IsRequired = true, Name = "Type")]
        [Required]
        private string destinationType;

        public DestinationType Type
        {
            get
            {
                // Throws if the type was never set, because the field is null.
                return (DestinationType)Enum.Parse(typeof(DestinationType), destinationType);
            }
            set
            {
                destinationType = value.ToString();
            }
        }

        /// <summary>
        /// If Type is Network, this will be present to describe the network address.
        /// </summary>
        [DataMember(EmitDefaultValue = false)]
        public Network Network { get; set; }

        /// <summary>
        /// If Type is Local, this will be present to describe the net use statement.
        /// </summary>
        [DataMember(EmitDefaultValue = false)]
        public Local Local { get; set; }

        [DataMember(EmitDefaultValue = false)]
        public ServerShare ServerShare { get; set; }
    }
}
