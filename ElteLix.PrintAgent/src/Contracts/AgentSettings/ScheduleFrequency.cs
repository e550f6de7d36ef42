namespace ElteLix.PrintAgent.Contracts.AgentSettings
{
    /// <summary>
    /// The frequency interval for a schedule
    /// </summary>
    public enum ScheduleFrequency
    {
		/// <summary>
		/// Once a day every day
		/// </summary>
        Daily = 1,

		/// <summary>
		/// On a day of the week
		/// </summary>
        Weekly,

		/// <summary>
		/// On a day of the month
		/// </summary>
        Monthly,

        Hourly
    }
}
