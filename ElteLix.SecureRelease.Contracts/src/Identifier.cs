/*
 * Pairs an IdentifierType with a string of data as a data contract in which both members are
 * required. The parameterless constructor leaves Data null and Type at its default value.
 */
using System;
using System.Runtime.Serialization;
using ElteLix.Communications.Contracts;

namespace ElteLix.SecureRelease.Contracts
{
    [Serializable]
    [DataContract(Namespace = "http://schemas.evritro.com/SecureRelease/Contracts")]
    public class Identifier : BaseDataContract
    {
        #region Constructors
        public Identifier()
        {
        }

        public Identifier(IdentifierType type, string data)
        {
            Type = type;
            Data = data;
        }
        #endregion

        #region Properties

        [DataMember(IsRequired = true)]
        public string Data { get; set; }

        [DataMember(IsRequired = true)]
        public IdentifierType Type { get; set; }
        #endregion
    }
}
