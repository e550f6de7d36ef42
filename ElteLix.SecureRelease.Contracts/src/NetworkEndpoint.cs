using System;
using System.Globalization;
using System.Runtime.Serialization;
using ElteLix.Communications.Contracts;
using ElteLix.SecureRelease.Contracts.Resources;

namespace ElteLix.SecureRelease.Contracts
{
	/// <summary>
	/// Encapsulates the information relating to a print release network endpoint.
	/// </summary>
	[Serializable]
	[DataContract(Namespace = "http://schemas.vendor.example/SecureRelease/Contracts")]
	public class NetworkEndpoint : BaseDataContract, IEquatable<NetworkEndpoint>
	{
		#region Constructors
		/// <summary>
		/// Initialises a new instance of the <see cref="NetworkEndpoint"/> class.
		/// </summary>
		public NetworkEndpoint()
		{
		}

		/// <summary>
		/// Initialises a new instance of the <see cref="NetworkEndpoint"/> class using the specified network address and port number.
		/// </summary>
		/// <param name="address">The network address.</param>
		/// <param name="port">The port number.</param>
		public NetworkEndpoint(string address, int port)
		{
			// Neither value is checked: a null address and any integer port are accepted.
			this.Address = address;
			this.Port = port;
		}
		#endregion

		#region Methods
		/// <summary>
		/// Determines whether the specified object is equal to the instance.
		/// </summary>
		/// <param name="obj">The object to compare with the instance.</param>
		/// <returns><see langword="true"/> if the specified object is equal to the instance, otherwise <see langword="false"/>.</returns>
		public override bool Equals(object obj)
		{
			// Any other type becomes null and compares unequal.
			return this.Equals(obj as NetworkEndpoint);
		}

		/// <summary>
		/// Determines whether the specified <see cref="NetworkEndpoint"/> instance is equal to the current instance.
		/// </summary>
		/// <param name="other">The <see cref="NetworkEndpoint"/> instance with which to compare the current <see cref="NetworkEndpoint"/>.</param>
		/// <returns><see langword="true"/> if the specified <see cref="NetworkEndpoint"/> instance is equal to the instance, otherwise <see langword="false"/>.</returns>
		public virtual bool Equals(NetworkEndpoint other)
		{
			// Only endpoints of the same runtime type can be equal.
			if ((other == null) || (other.GetType() != this.GetType()))
			{
				return false;
			}
			// Address comparison is ordinal and case-sensitive, so "HOST" and "host" are different
			// endpoints. Ports compare by value.
			return String.Equals(this.Address, other.Address) && Object.Equals(this.Port, other.Port);
		}

		/// <summary>
		/// Gets the hash code for the instance.
		/// </summary>
		/// <returns>A hash code for the instance.</returns>
		public override int GetHashCode()
		{
			// An int hashes to itself, so this is the address hash XOR the port. A null address
			// contributes 0, matching Equals, where two null addresses are equal.
			return (this.Address != null ? this.Address.GetHashCode() : 0) ^ this.Port.GetHashCode();
		}

		/// <summary>
		/// Returns a <see cref="System.String"/> that represents this instance.
		/// </summary>
		/// <returns>
		/// A <see cref="System.String"/> that represents this instance.
		/// </returns>
		public override string ToString()
		{
			// Address and port fill the resource format's placeholders 0 and 1. The current
			// culture may change how the port number is rendered.
			return String.Format(CultureInfo.CurrentCulture, Strings.NetworkEndpointRepresentation, this.Address, this.Port);
		}
		#endregion

		#region Properties
		/// <summary>
		/// Gets or sets the network address.
		/// </summary>
		[DataMember(IsRequired = true)]
		public string Address { get; set; }

		/// <summary>
		/// Gets or sets the port number.
		/// </summary>
		[DataMember(IsRequired = true)]
		public int Port { get; set; }
		#endregion
	}
}
