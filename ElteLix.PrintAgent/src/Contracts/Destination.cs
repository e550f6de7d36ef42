/*
 * Describes how a printer is reached: a type plus optional Network, Local or ServerShare details,
 * each left out of the output when null.
 */
using System;
using System.ComponentModel.DataAnnotations;
using System.Runtime.Serialization;

namespace ElteLix.PrintAgent.Contracts
{
    [DataContract(Namespace = "http://www.evritro.com/Beacon")]
    public class Destination
    {
        /// <summary>
        /// The raw string, not the enum, is the serialized member, under the name Type, so
        /// unrecognized values still deserialize; Required matters only to DataAnnotations
        /// validation.
        /// </summary>
        [DataMember(IsRequired = true, Name = "Type"), Required]
        string destinationType;
        
        Network network;
        
        Local local;
        
        ServerShare serverShare;
        
        /// <summary>
        /// Parses case-insensitively; a null or unparseable string returns the enum's zero value.
        /// </summary>
        public DestinationType Type { get { DestinationType parsed; Enum.TryParse(destinationType, true, out parsed); return parsed; } set { destinationType = value.ToString(); } }
        
        [DataMember(EmitDefaultValue = false)]
        public Network Network { get { return network; } set { network = value; } }
        
        [DataMember(EmitDefaultValue = false)]
        public Local Local { get { return local; } set { local = value; } }
        
        [DataMember(EmitDefaultValue = false)]
        public ServerShare ServerShare { get { return serverShare; } set { serverShare = value; } }
    }
}
