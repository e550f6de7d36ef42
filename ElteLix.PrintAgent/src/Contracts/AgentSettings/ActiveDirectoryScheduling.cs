/*
 * Holds a scheduling setting that travels as a data contract, with its enum and time values kept
 * as private strings and converted by public wrapper properties on every read and write.
 * Frequency, StartTimeOfDay and EndTimeOfDay parse their stored string on every read, so those
 * strings must be set first. ToString reads all three wrappers, so it has the same need.
 */
using System;
using System.Runtime.Serialization;

namespace ElteLix.PrintAgent.Contracts.AgentSettings
{
	[DataContract( Namespace = "http://www.evritro.com/Beacon" )]
	public class ActiveDirectoryScheduling
	{
		public ActiveDirectoryScheduling()
		{
		}

		[DataMember( IsRequired = true )]
		public bool Enabled { get; set; }

		[DataMember( IsRequired = true, Name = "Frequency" )]
		string frequency;

		public ScheduleFrequency Frequency
		{
			get { return ( ScheduleFrequency )Enum.Parse( typeof( ScheduleFrequency ), this.frequency ); }
			set { this.frequency = value.ToString(); }
		}

		[DataMember( IsRequired = true )]
		public int Day { get; set; }

		[DataMember( IsRequired = true, Name = "StartTimeOfDay" )]
		string startTimeOfDay { get; set; }

		public TimeSpan StartTimeOfDay
		{
			get { return TimeSpan.Parse( this.startTimeOfDay ); }
			// TimeSpan.ToString gives the constant format, so 8.5 hours becomes "08:30:00", which
			// TimeSpan.Parse reads back unchanged.
			set { this.startTimeOfDay = value.ToString(); }
		}

		[DataMember( IsRequired = true, Name = "EndTimeOfDay" )]
		string endTimeOfDay { get; set; }

		public TimeSpan EndTimeOfDay
		{
			get { return TimeSpan.Parse( this.endTimeOfDay ); }
			set { this.endTimeOfDay = value.ToString(); }
		}

		[DataMember]
		public bool MonitorDirectoryForAutomaticUpload { get; set; }

		public override string ToString()
		{
			return string.Format( "[ActiveDirectoryScheduling: Day={0}, Enabled={1}, EndTimeOfDay={2}, Frequency={3}, MonitorDirectoryForAutomaticUpload={4}, StartTimeOfDay={5}]", this.Day, this.Enabled, this.EndTimeOfDay, this.Frequency, this.MonitorDirectoryForAutomaticUpload, this.StartTimeOfDay );
		}
	}
}
