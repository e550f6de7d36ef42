/*
 * Holds a schedule as wire strings and exposes it as typed values. The frequency and time
 * properties parse private string members, and only those strings are serialized. Times keep only
 * hours and minutes, an unparsable time reads as zero, and an unknown frequency name throws.
 * ToString reports the raw strings.
 */
using System;
using System.ComponentModel.DataAnnotations;
using System.Runtime.Serialization;

namespace ElteLix.PrintAgent.Contracts.AgentSettings
{
    [DataContract(Namespace = "http://www.evritro.com/Beacon")]
    public class ActiveDirectoryScheduling
    {
        [DataMember(IsRequired = true)]
        public bool Enabled { get; set; }

        /// <summary>
        /// Read through Enum.Parse, so a null or unrecognized name throws rather than falling back
        /// to a default, and names must match in case.
        /// </summary>
        [DataMember(IsRequired = true, Name = "Frequency")]
        private string frequency;
        public ScheduleFrequency Frequency
        {
            get { return (ScheduleFrequency) Enum.Parse(typeof(ScheduleFrequency), frequency); }
            set { frequency = value.ToString(); }
        }

        [DataMember(IsRequired = true)]
        public int Day { get; set; }

        [DataMember(IsRequired = true, Name = "StartTimeOfDay")]
        private string startTimeOfDay { get; set; }
        public TimeSpan StartTimeOfDay
        {
            get
            {
                TimeSpan result;
                // A missing or malformed string yields a zero TimeSpan rather than an exception.
                if (!TimeSpan.TryParse(startTimeOfDay, out result))
                    result = default(TimeSpan);
                return result;
            }
            // Writes hours and minutes without padding: 9 h 5 min becomes "9:5", which TryParse
            // reads back as 09:05, while days and seconds are dropped.
            set { startTimeOfDay = string.Format("{0}:{1}", value.Hours, value.Minutes); }
        }

        [DataMember(IsRequired = true, Name = "EndTimeOfDay")]
        private string endTimeOfDay { get; set; }
        public TimeSpan EndTimeOfDay
        {
            get
            {
                TimeSpan result;
                if (!TimeSpan.TryParse(endTimeOfDay, out result))
                    result = default(TimeSpan);
                return result;
            }
            set { endTimeOfDay = string.Format("{0}:{1}", value.Hours, value.Minutes); }
        }

        [DataMember]
        public bool MonitorDirectoryForAutomaticUpload { get; set; }

        /// <summary>
        /// What becomes of an HR file once the automatic upload has sent it.
        /// </summary>
        [DataMember(EmitDefaultValue = false)]
        public UploadedAdFileSettings UploadedAdFileSettings { get; set; }

        public override string ToString()
        {
            return string.Format(
                "Enabled:'{0}' Frequency:'{1}' Day:'{2}' Time:'{3}'-'{4}' MonitorDirectoryForAutomaticUpload:'{5}'",
                Enabled,
                frequency,
                Day,
                startTimeOfDay,
                endTimeOfDay,
                MonitorDirectoryForAutomaticUpload);
        }
    }

    /// <summary>
    /// Keep is 0, the default, so the property above leaves the element out for Keep, and a payload
    /// without it reads as Keep.
    /// </summary>
    public enum UploadedAdFileSettings
    {
        Keep = 0,
        AutomaticDeletion = 1
    }
}
