/*
 * Describes a device as a data contract at version 3.0, with identity, capability and usage fields
 * plus a list of print groups. Later-added members use Order 2 or 3 and are optional, so payloads
 * without them still deserialize. After deserialization, an object whose ContractVersion is below
 * 2.0 has the comma-separated "PrintGroups" string from the inherited property bag parsed into the
 * PrintGroups list. A separate comparer treats devices as equal by DeviceId alone.
 */
using System;
using System.Collections.Generic;
using System.Runtime.Serialization;
using System.Text.RegularExpressions;

namespace ElteLix.SecureRelease.Contracts
{
    [Serializable]
    [DataContract(Namespace = "http://schemas.evritro.com/SecureRelease/Contracts")]
    [KnownType(typeof(LprReleaseInformation))]
    [KnownType(typeof(RawReleaseInformation))]
    public class DeviceInformation : BasePropertyStorageDataContract
    {
        #region Constructors
        public DeviceInformation() : base() 
        {
            ContractVersion = new Version(3, 0);
            // The override below gives PrintGroups a fresh empty list, so a newly constructed
            // device has a list to add to.
            SetDefaultValuesForIntroducedProperties();
        }
        /// <summary>
        /// Both single-argument constructors chain to this(), so the version and the default print
        /// group list are set before the argument is stored.
        /// </summary>
        public DeviceInformation(int deviceId) 
            : this()
        {
            DeviceId = deviceId;
        }
        public DeviceInformation(ReleaseInformation releaseInformation)
            : this()
        {
            ReleaseInformation = releaseInformation;
        }
        #endregion

        #region Properties
        [DataMember(IsRequired=true)] 
        public string AssetTag { get; set; }
        [DataMember(IsRequired = true)] 
        public bool? ColorCapable { get; set; }
        [DataMember(IsRequired = true)] 
        public int? DeviceId { get; set; }
        [DataMember(IsRequired = true)] 
        public string DisplayName { get; set; }
        [DataMember(IsRequired=true)] 
        public bool? DuplexCapable { get; set; }
        [DataMember(IsRequired = true)]
        public DateTime LastUpdated { get; set; }
        [DataMember(IsRequired=true)] 
        public DateTime? LastUsed { get; set; }
        [DataMember(IsRequired = true)] 
        public string Manufacturer { get; set; }
        [DataMember(IsRequired = true)] 
        public string Model { get; set; }
        [DataMember(IsRequired = true)] 
        public ReleaseInformation ReleaseInformation { get; set; }
        [DataMember(IsRequired = true)]
        public string SerialNumber { get; set; }
        /// <summary>
        /// Order 2 with IsRequired = false places these members after the unordered version-1
        /// members and lets payloads that lack them still deserialize.
        /// </summary>
        [DataMember(Order = 2, IsRequired = false)]
        public IList<string> PrintGroups { get; set; }
        [DataMember(Order = 2, IsRequired = false)]
        public string OwningServerName { get; set; }
        /// <summary>
        /// Order 3 places this member after the Order 2 ones. Constructors leave it null.
        /// </summary>
        [DataMember(Order = 3, IsRequired = false)]
        public SnmpConnectionInformation SnmpConnection { get; set; }
        #endregion

        /// <summary>
        /// Replaces PrintGroups with a new empty list, discarding any previous contents. It is
        /// called from the parameterless constructor.
        /// </summary>
        protected override void SetDefaultValuesForIntroducedProperties()
        {
            PrintGroups = new List<string>();
        }

        /// <summary>
        /// Runs once the serializer has populated the object. Only objects whose ContractVersion is
        /// below 2.0 take the migration path, so newer payloads keep their serialized PrintGroups
        /// untouched.
        /// </summary>
        [OnDeserialized]
        public void OnDeserialized(StreamingContext c)
        {
            // if dealing with old deviceinformation item then move the print groups out of the property bag and into the strong type
            if (ContractVersion < new Version(2, 0))
            {
                MovePrintGroupsFromPropertyBag();
            }
        }

        /// <summary>
        /// A null or empty property-bag value leaves PrintGroups as it is. Otherwise the list is
        /// cleared and rebuilt from the parsed items.
        /// </summary>
        private void MovePrintGroupsFromPropertyBag()
        {
            // PrintGroups is a comma separated list of print groups
            // i.e. MyGroup, RedGroup, "Black, White and proud group", Yellow
            string printGroupsString = GetProperty<string>("PrintGroups");
            if (string.IsNullOrEmpty(printGroupsString) == false)
            {
                PrintGroups.Clear();
                RegexOptions options = RegexOptions.IgnorePatternWhitespace;
                // Each match starts at the beginning of the string or at a comma. It then takes
                // either a double-quoted item, where a doubled quote counts as part of the item,
                // or a run of non-comma characters. IgnorePatternWhitespace changes nothing here
                // because the pattern has no whitespace.
                var regex = new Regex(@"(?:^|,)(\""(?:[^\""]+|\""\"")*\""|[^,]*)", options);
                MatchCollection matches = regex.Matches(printGroupsString);
                // Example: A,"B,C",D matches A, then ,"B,C", then ,D. Trimming turns ,"B,C" into
                // B,C, giving the list A, B,C, D. An empty field, as in A,,B, adds an empty
                // string. A doubled quote inside an item is kept as two quote characters.
                foreach (Match matchPrintGroup in matches)
                {
                    // matchPrintGroup.Groups[0] references whole match ...
                    // remove leading and trailing "
                    // remove leading and trailing ,
                    // remove leading and trailing "
                    // remove leading and trailing spaces
                    PrintGroups.Add(matchPrintGroup.Groups[0].Value.Trim(new char[] { '"' }).Trim(new char[] { ',' }).Trim(new char[] { '"' }).Trim());
                }
            }
        }
    }

    /// <summary>
    /// Compares devices only by their nullable DeviceId and ignores every other field, so two
    /// devices that both lack an id count as equal. Comparer exposes one shared instance.
    /// </summary>
    public sealed class DeviceInformationComparer : IEqualityComparer<DeviceInformation>
    {
        public static IEqualityComparer<DeviceInformation> Comparer
        {
            get { return comparer; }
        }

        private static IEqualityComparer<DeviceInformation> comparer = new DeviceInformationComparer();

        public DeviceInformationComparer()
        {
        }

        #region IEqualityComparer<DeviceInformation> Members

        public bool Equals(DeviceInformation lhs, DeviceInformation rhs)
        {
            return lhs.DeviceId == rhs.DeviceId;
        }

        /// <summary>
        /// A null DeviceId hashes to 0, matching Equals, which treats two null ids as equal.
        /// </summary>
        public int GetHashCode(DeviceInformation deviceInformation)
        {
            return deviceInformation.DeviceId.GetHashCode();
        }
        #endregion
    }
}
