/*
 * Describes the contents of one print job in a data contract whose members have a fixed order from
 * 0 to 12: data type, PDL, layout settings, source, heuristic, counts, diagnostics and home-device
 * detection. The device monitoring outcome is kept as a private string and exposed through an enum
 * property. ContentsDiagnostics adds optional size, counter output text and alternative Counts.
 * JobGuid has no DataMember, so it never reaches the serialized form.
 */
using System;
using System.ComponentModel.DataAnnotations;
using System.Runtime.Serialization;

namespace ElteLix.PrintAgent.Contracts
{
    [DataContract(Namespace = PrintAgentDataContract.Namespace)]
    public class Contents
    {
        /// <summary>
        /// Order sets the sequence of members in the output. Required is checked only by
        /// DataAnnotations validation, separately from the serializer's IsRequired.
        /// </summary>
        [DataMember(IsRequired = true, Order = 0)]
        [Required]
        public string DataType { get; set; }

        [DataMember(IsRequired = true, Order = 1)]
        [Required]
        public string PDL { get; set; }

        [DataMember(EmitDefaultValue = false, Order = 2)]
        public string FinishingOptions { get; set; }

        /// <summary>
        /// On a non-nullable bool, Required never fails validation because false is a value;
        /// IsRequired still demands the member when reading.
        /// </summary>
        [DataMember(IsRequired = true, Order = 3)]
        [Required]
        public bool Duplex { get; set; }

        [DataMember(IsRequired = true, Order = 4)]
        [Required]
        public int NUp { get; set; }

        [DataMember(IsRequired = true, Order = 5)]
        [Required]
        public string Orientation { get; set; }

        [DataMember(IsRequired = true, Order = 6)]
        [Required]
        public string PaperSize { get; set; }

        [DataMember(IsRequired = true, Order = 7)]
        [Required]
        public string Source { get; set; }

        [DataMember(IsRequired = true, Order = 8)]
        [Required]
        public int Heuristic { get; set; }

        [DataMember(IsRequired = true, Order = 9, Name = "DeviceMonitorOutcome")]
        [Required]
        private string deviceMonitorOutcome = DeviceMonitorOutcome.Unknown.ToString();

        public DeviceMonitorOutcome DeviceMonitorOutcome
        {
            get
            {
                // A stored name that DeviceMonitorOutcome does not define makes Enum.Parse throw.
                return (DeviceMonitorOutcome)Enum.Parse(typeof(DeviceMonitorOutcome), deviceMonitorOutcome);
            }
            set
            {
                deviceMonitorOutcome = value.ToString();
            }
        }

        [DataMember(IsRequired = true, Order = 10)]
        [Required]
        public Counts Counts { get; set; }

        [DataMember(EmitDefaultValue = false, Order = 11)]
        public ContentsDiagnostics Diagnostics { get; set; }

        /// <summary>
        /// Designates if this print job contains any indication that it is from a personal device (home network)
        /// </summary>
        [DataMember(EmitDefaultValue = false, Order = 12)]
        public HomeDeviceDetection HomeDeviceDetection { set; get; }

        /// <summary>
        /// The tracker's job GUID (DeviceMonitoringManager.UpdateJobContent); not sent.
        /// </summary>
        public string JobGuid { get; set; }
    }

    /// <summary>
    /// Optional detail on how a job was measured: size, counter output text, and the Counts from
    /// each counting source; any null or zero member is omitted.
    /// </summary>
    [DataContract(Namespace = PrintAgentDataContract.Namespace)]
    public class ContentsDiagnostics
    {
        /// <summary>
        /// A size of 0 is not written, because it equals the default and EmitDefaultValue is false.
        /// </summary>
        [DataMember(EmitDefaultValue = false)]
        public int SizeInKb { get; set; }

        [DataMember(EmitDefaultValue = false)]
        public string PageCounterOutput { get; set; }

        [DataMember(EmitDefaultValue = false)]
        public Counts PageCounterCounts { get; set; }

        [DataMember(EmitDefaultValue = false)]
        public Counts OperatingSystemCounts { get; set; }

        [DataMember(EmitDefaultValue = false)]
        public string LifeCounterOutput { get; set; }

        [DataMember(EmitDefaultValue = false)]
        public Counts LifeCounterCounts { get; set; }
    }
}
