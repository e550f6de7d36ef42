/*
 * Settable record of a print job's user names, document details and print options, serializable to
 * XML except for its data storage.
 */
using System.Xml.Serialization;

namespace ElteLix.IppCore {
	public class JobInfo {
		public string OriginatingUsername { get; set; }
		public string AuthenticatedUsername { get; set; }
		public string JobName { get; set; }
		public string DocumentName { get; set; }
		public string Media { get; set; }
		public string Finishings { get; set; }
		public string DocumentFormat { get; set; }
		public string DuplexRequested { get; set; }
		public bool Mono { get; set; }
		public int Copies { get; set; }
		public int NumberUp { get; set; }
		public string IppProperties { get; set; }

		/// <summary>
		/// Excluded from XML serialization, so after deserializing it stays null until set again.
		/// </summary>
		[XmlIgnore] public IJobDataStorage JobDataStorage { get; set; }
	}
}
