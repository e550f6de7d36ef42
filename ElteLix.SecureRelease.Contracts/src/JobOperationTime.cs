/*
 * Records when a job operation happened, storing the time as UTC. The TimeUtc setter passes each
 * value through ArgumentValidator.ValidateDateTimeIsUtc before storing it. Because the serializer
 * also sets this member through the property, deserialized values go through the same check.
 */
using System;
using System.Runtime.Serialization;
using ElteLix.Communications.Contracts;

namespace ElteLix.SecureRelease.Contracts
{
    [Serializable]
    [DataContract(Namespace = "http://schemas.evritro.com/SecureRelease/Contracts")]
    public class JobOperationTime : BaseDataContract
    {
        /// <summary>
        /// Backing field for TimeUtc, read by both the UTC and local-time properties. Without a
        /// set, it holds default(DateTime).
        /// </summary>
        private DateTime timeUtc;
        #region Constructors
        public JobOperationTime()
        {
        }

        public JobOperationTime(JobOperation operation, DateTime timeUtc)
        {
            Operation = operation;
            TimeUtc = timeUtc;
        }
        #endregion

        #region Properties

        [DataMember(IsRequired = true)]
        public JobOperation Operation { get; set; }

        /// <summary>
        /// This is not a DataMember, so it never travels on the wire. It is computed on every read
        /// from the stored UTC value using the machine's current time zone.
        /// </summary>
        public DateTime TimeLocalInCurrentTimeZone
        {
            get { return this.timeUtc.ToLocalTime(); }            
        }

        [DataMember(IsRequired = true)]
        public DateTime TimeUtc
        {
            get
            {
                return this.timeUtc;
            }
            set
            {
                this.timeUtc = ArgumentValidator.ValidateDateTimeIsUtc(value).Value;
            }
        }
        #endregion

    }
}
