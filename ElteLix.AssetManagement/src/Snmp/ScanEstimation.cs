using System;

namespace ElteLix.AssetManagement.Snmp
{
	/// <summary>
	/// Calculates an estimated, time based on my years of official (not at all) calculations of scanning time.  
	/// Approximations assume a "perfect timeline" and should not be deemed as accurate calculations.
	/// </summary>
	public class ScanEstimation
	{
		/// <summary>
		/// Initializes a new instance of the <see cref="ScanEstimation"/> class.
		/// </summary>
		public ScanEstimation()
		{
			IpCount = 2046;
			RetryCount = 3;
			CommunitiyCount = 1;
			TimeoutInMilliseconds = 2000;
			PingFrequency = 20;
		}

		public int IpCount { get; set; }

		public int RetryCount { get; set; }

		public int CommunitiyCount { get; set; }

		public int TimeoutInMilliseconds { get; set; }

		public int PingFrequency { get; set; }

		/// <summary>
		/// Frequencies below 15 are treated as 15.
		/// </summary>
		public int RealisticFrequency { get { return Math.Max(PingFrequency, 15); } }

		/// <summary>
		/// Gets a scale factor for the ping frequency that attempts to reflect the additional delay caused by the implementation.
		/// </summary>
		/// <value>
		/// The freqency scale factor, approximately 0.85 - 0.99 for frequencies 20 - 48 or greater.
		/// </value>
		public double FreqencyScaleFactor
		{
			get
			{
				// Example: at frequency 20 this gives 0.85, and at 48 it gives 0.99. From 48
				// upward it stays capped at 0.99.
				return Math.Min(0.85 + ((RealisticFrequency - 20) / 200.0), 0.99);
			}
		}

		/// <summary>
		/// Gets a scale factor derived from retry and community count implementation.
		/// </summary>
		/// <value>
		/// The retry scale factor, approximately 0.50 - 0.98
		/// </value>
		public double RetryScaleFactor
		{
			get
			{
				// Example: 3 retries and 1 community give 1.03 - 0.03 = 1.00. The factor never
				// goes below 0.5.
				return Math.Max(1.03 - ((RetryCount * CommunitiyCount) * 0.01), 0.5);
			}
		}

		/// <summary>
		/// Gets the delay in seconds at the end of the execution.  Due an implementation flaw, the final retry will run until the snmp
		/// response timeout is reached.
		/// </summary>
		/// <value>
		/// The delay in seconds.
		/// </value>
		public int DelayInSeconds
		{
			get
			{
				if (IpCount == 0)
					return 0;

				// This uses integer arithmetic, so partial seconds are dropped. With the defaults,
				// 3 × 1 × 2000 / 1000 = 6.
				return (int)(RetryCount * CommunitiyCount * TimeoutInMilliseconds / 1000);
			}
		}

		/// <summary>
		/// An estimation, should be used extremely loosely because many scenarios (such as the latency of the station and network latency) 
		/// cannot be accurately accounted for using this approach.
		/// </summary>
		/// <returns></returns>
		public int GetEstimateSeconds()
		{
			// The division 1000 / RealisticFrequency is an integer division, so 1000/20 = 50. With
			// the defaults, 50 × 0.85 × 1.00 = 42.5. Then 2046 / 42.5 + 6 gives 54 seconds.
			double estimatedLatency = (1000 / RealisticFrequency) * FreqencyScaleFactor * RetryScaleFactor;

			return (int)((IpCount / estimatedLatency) + DelayInSeconds);
		}
	}
}
