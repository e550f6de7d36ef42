/*
 * Data contract for the JSON resource set. The "" culture entry in a map acts as the invariant
 * fallback.
 */
using System;
using System.Collections.Generic;
using System.Runtime.Serialization;

namespace ElteLix.SecurePullPrint.Localization
{
    [DataContract]
    public class LocalizationResourceSet
	{
        [DataMember]
		public DateTimeOffset? LastModified { get; set; }

		/// <summary>
		/// string key -> culture -> message
		/// </summary>
		[DataMember]
		public Dictionary<string, Dictionary<string, string>> Maps { get; set; }
    }
}
