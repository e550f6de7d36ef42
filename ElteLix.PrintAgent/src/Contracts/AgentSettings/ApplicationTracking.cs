/*
 * Groups the injection settings and the document-name mapping settings into one pair, and
 * deserialization fails if either element is missing.
 */
using System.Runtime.Serialization;

namespace ElteLix.PrintAgent.Contracts.AgentSettings
{
	[DataContract(Namespace = "http://www.evritro.com/Beacon")]
	public class ApplicationTracking
	{
		[DataMember(IsRequired = true)]
		public ApplicationTrackingInjection Injection { get; set; }

		[DataMember(IsRequired = true)]
		public DocumentNameMappings DocumentNameMappings { get; set; }

		public override string ToString()
		{
			// Each part is written through its own ToString, inside brackets.
			return $"[ApplicationTracking: {nameof(this.Injection)}=[{this.Injection}], {nameof(this.DocumentNameMappings)}=[{this.DocumentNameMappings}]]";
		}
	}
}
