/*
 * An asset holds at most one address per addressing kind (SNMP, UPnP or web), keyed by the
 * interface the address implements, together with an IAssetData bag. Every constructor and the
 * deserialization setter send addresses through SetAddress, which classifies each one and replaces
 * any earlier address of the same kind. The string constructor runs each registered converter on
 * the same string; the list holds one converter, for SNMP. Hostname and IPAddress return the first
 * stored address that has a usable value. Clone goes through the copy constructor, so it carries
 * both the addresses and the data.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using System.Reflection;
using System.Runtime.Serialization;

using ElteLix.AssetManagement.Library.ExtensionMethods;
using ElteLix.AssetManagement.Library.Logging;

namespace ElteLix.AssetManagement.Asset
{
    /// <summary>
    ///     Represents an <see cref="IAsset" /> in a collection of addresses.
    /// </summary>
    [DataContract]
    public sealed class Asset : IAsset, IAssetAddressing, IEnumerable<IAssetAddress>, System.Collections.IEnumerable, ICloneable
    {
        #region private variables

        /// <summary>
        /// Keys are only ever ISnmpAssetAddress, IUPnPAssetAddress or IWebAssetAddress, never a
        /// concrete class, so GetAddress&lt;T&gt; finds an entry only when T is one of those three
        /// interfaces.
        /// </summary>
        private IDictionary<Type, IAssetAddress> assetAddresses;

        #endregion

        #region ctors

        /// <summary>
        ///    Default constructor for <see cref="Asset" />
        /// </summary>
        public Asset()
        {
            assetAddresses = new Dictionary<Type, IAssetAddress>();
            // Data starts as AssetData.Empty, and the address-list constructors leave it that way;
            // only the copy constructor and the public setter replace it.
            this.Data = AssetData.Empty; 
       }

        /// <summary>
        ///    Constructor for <see cref="Asset" /> with a single address string.
        /// </summary>
        /// <param name="address">Address to create the asset from</param>
        public Asset(string address)
            : this()
        {
            // A null result from a converter adds nothing because SetAddress ignores null, and a
            // result of a kind already stored replaces the earlier one.
            foreach (Func<string, IAssetAddress> converter in AssetAddressConverters)
            {
                ((IAssetAddressing)this).SetAddress(converter(address));
            }
        }

        /// <summary>
        ///     Constructor for <see cref="Asset" /> from an existing asset.
        /// </summary>
        /// <param name="asset">Asset to copy from</param>
        public Asset(IAsset asset)
            : this()
        {
            // The address objects themselves are stored, not copied, so the new asset shares them
            // with the source.
            asset.ForEach(assetAddress => ((IAssetAddressing)this).SetAddress(assetAddress));
            // Wrapping the source data in a new AssetData gives this asset its own data instance
            // rather than the source's reference.
            this.Data = new AssetData(asset.Data);
        }

        /// <summary>
        ///     Constructor for <see cref="Asset" /> with a list of asset addresses.
        /// </summary>
        /// <param name="assetAddresses">The addresses to create the asset from.</param>
        public Asset(IEnumerable<IAssetAddress> assetAddresses)
            : this()
        {
            // Later addresses of the same kind overwrite earlier ones, so passing two SNMP
            // addresses keeps only the second.
            assetAddresses.ForEach(assetAddress => ((IAssetAddressing)this).SetAddress(assetAddress));
        }

        /// <summary>
        ///     Constructor for <see cref="Asset" /> with asset addresses from a params array.
        /// </summary>
        /// <param name="assetAddresses">Addresses from a params array</param>
        public Asset(params IAssetAddress[] assetAddresses)
            : this(assetAddresses.AsEnumerable())
        {
        }

        #endregion

        public IAssetData Data { get; set; }

        #region IAssetAddressing Implementation

        /// <summary>
        /// The order of the checks matters: an object implementing both ISnmpAssetAddress and
        /// IWebAssetAddress is filed under SNMP only. A null address is ignored, and an address of
        /// any other kind throws ArgumentException.
        /// </summary>
        void IAssetAddressing.SetAddress(IAssetAddress assetAddress)
        {
            if (assetAddress != null)
            {
                Type type = null;
                if (typeof(ISnmpAssetAddress).IsAssignableFrom(assetAddress.GetType()))
                {
                    type = typeof(ISnmpAssetAddress);
                }
                else if (typeof(IUPnPAssetAddress).IsAssignableFrom(assetAddress.GetType()))
                {
                    type = typeof(IUPnPAssetAddress);
                }
                else if (typeof(IWebAssetAddress).IsAssignableFrom(assetAddress.GetType()))
                {
                    type = typeof(IWebAssetAddress);
                }
                else
                {
                    throw new ArgumentException("Asset address type is not compatible", "assetAddress");
                }

                if (assetAddresses.ContainsKey(type))
                {
                    assetAddresses[type] = assetAddress;
                }
                else
                {
                    assetAddresses.Add(type, assetAddress);
                }
            }
        }

        T IAssetAddressing.GetAddress<T>()
        {
            // Returns default(T), which is null for reference types, when no address of that kind
            // is stored.
            return assetAddresses.ContainsKey(typeof (T)) ? (T) assetAddresses[typeof(T)] : default(T);
        }

        string IAssetAddressing.Hostname
        {
            get
            {
                // Dictionary does not define an enumeration order, so when several addresses have
                // hostnames, which one is returned is not tied to a particular kind. If none has
                // one, the result is an empty string.
                IAssetAddress assetAddress =
                    assetAddresses.Values.FirstOrDefault(ad => !String.IsNullOrEmpty(ad.Hostname));

                return assetAddress != null ? assetAddress.Hostname : String.Empty;
            }
        }

        System.Net.IPAddress IAssetAddressing.IPAddress
        {
            get
            {
                // Addresses whose IPAddress equals IPAddress.None are skipped, and IPAddress.None
                // is returned when no address qualifies.
                IAssetAddress assetAddress = assetAddresses.Values.FirstOrDefault(ad => !System.Net.IPAddress.None.Equals(ad.IPAddress));

                return assetAddress != null ? assetAddress.IPAddress : System.Net.IPAddress.None;
            }
        }

        #endregion

        #region IEnumerable<IAssetAddress> Implementation

        /// <summary>
        /// The iterator runs lazily over the live dictionary, so setting an address while an
        /// enumeration is in progress makes Dictionary throw InvalidOperationException.
        /// </summary>
        public IEnumerator<IAssetAddress> GetEnumerator()
        {
            foreach (IAssetAddress assetAddress in assetAddresses.Values)
            {
                yield return assetAddress;
            }
        }

        System.Collections.IEnumerator System.Collections.IEnumerable.GetEnumerator()
        {
            return GetEnumerator();
        }

        #endregion

        #region object Overrides

        public override string ToString()
        {
            // For example, two addresses give "Asset: a, b", and an asset with no addresses gives
            // "Asset: ".
            return String.Format("Asset: {0}", String.Join(", ", assetAddresses.Values.Select(assetAddress => assetAddress.ToString()).ToArray()));
        }

        #endregion

        #region ICloneable Implementation

        public object Clone()
        {
            // Asset implements both IAsset and IEnumerable<IAssetAddress>. The cast selects the
            // copy constructor instead of the address-list one, so Data is copied as well.
            return new Asset((IAsset)this);
        }

        #endregion

 
        #region Serialization Support
        /// <summary>
        /// The getter hands the serializer the live value collection of the dictionary. The Data
        /// property has no DataMember attribute, so only the addresses are serialized.
        /// </summary>
        [DataMember]
        private ICollection<IAssetAddress> SerializedAssetAddresses
        {
            get { return assetAddresses.Values; }
            // When deserialising, each address is stored again through SetAddress, so entries are
            // keyed by interface and an address of a kind already held replaces it.
            set
            {
                // DataContract deserialization does not run constructors, so the field may be
                // unset here and is created before any address is stored.
                assetAddresses = new Dictionary<Type, IAssetAddress>();
                foreach (IAssetAddress item in value)
                {
                    ((IAssetAddressing)this).SetAddress(item);
                }
            }
        }
        #endregion
        #region Private Types and Constants

        // Supported addressing methods
        private static IList<Func<string, IAssetAddress>> AssetAddressConverters = new List<Func<string, IAssetAddress>>
        {
            assetAddress => Snmp.SnmpAssetAddress.CreateAssetAddressFromString(assetAddress),
        };

        #endregion
    }
}
