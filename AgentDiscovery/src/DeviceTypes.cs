namespace ElteLix.ManagedPrintServices.Client.Agent.Discovery {

	/// <summary>Which devices the results grid shows: all, accepted ones, or filtered ones.</summary>
	public enum DeviceDisplayType {
		All,
		Valid,
		Invalid,
	}

	/// <summary>Where the results grid exports the devices to.</summary>
	public enum DeviceExportType {
		ToLocalFile,
		ToMPS,
	}
}
