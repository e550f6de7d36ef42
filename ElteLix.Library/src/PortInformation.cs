/*
 * Holds three settable strings for a port (name, description and monitor name) with no validation
 * or default values.
 */
namespace ElteLix.Library {
	sealed public class PortInformation {
		public string Description {
			get { return _description; }
			set { _description = value; }
		}
		
		public string MonitorName {
			get { return _monitorName; }
			set { _monitorName = value; }
		}
		
		public string PortName {
			get { return _portName; }
			set { _portName = value; }
		}

		string _description;
		string _monitorName;
		string _portName;
	}
}
