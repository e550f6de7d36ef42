using System;
using System.Runtime.Serialization;

namespace ElteLix.SecureRelease.Contracts
{
	/// <summary>
	/// Encapsulates the information relating to a release.
	/// </summary>
	[Serializable]
	[DataContract(Namespace = "http://schemas.vendor.example/SecureRelease/Contracts")]
	public abstract class ReleaseInformation : BasePropertyStorageDataContract, IEquatable<ReleaseInformation>
	{
		#region Constructors
		/// <summary>
		/// Initialises a new instance of the <see cref="ReleaseInformation"/> class using the specified release mechanism.
		/// </summary>
		/// <param name="releaseMechanism">The release mechanism.</param>
		protected ReleaseInformation(JobReleaseMechanism releaseMechanism)
		{
			// Release contracts carry their own version, 2.0, independent of the job contract's
			// version.
			this.ContractVersion = new Version(2, 0);
			this.ReleaseMechanism = releaseMechanism;
		}

		/// <summary>
		/// Initialises a new instance of the <see cref="ReleaseInformation"/> class using the specified release mechanism and network endpoint.
		/// </summary>
		/// <param name="releaseMechanism">The release mechanism.</param>
		/// <param name="networkEndpoint">The network endpoint.</param>
		protected ReleaseInformation(JobReleaseMechanism releaseMechanism, NetworkEndpoint networkEndpoint)
			: this(releaseMechanism)
		{
			// Mechanism is set first by the chained constructor; the endpoint may be null here.
			this.NetworkEndpoint = networkEndpoint;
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
			return this.Equals(obj as ReleaseInformation);
		}

		/// <summary>
		/// Determines whether the specified <see cref="ReleaseInformation"/> instance is equal to the current instance.
		/// </summary>
		/// <param name="other">The <see cref="ReleaseInformation"/> instance with which to compare the current <see cref="ReleaseInformation"/>.</param>
		/// <returns><see langword="true"/> if the specified <see cref="ReleaseInformation"/> instance is equal to the instance, otherwise <see langword="false"/>.</returns>
		public virtual bool Equals(ReleaseInformation other)
		{
			// Different release subclasses never compare equal, even when they share an endpoint.
			if ((other == null) || (other.GetType() != this.GetType()))
			{
				return false;
			}
			// Only the endpoint counts; ReleaseMechanism and CloseTimeout are ignored. Two
			// releases with null endpoints are equal.
			return Object.Equals(this.NetworkEndpoint, other.NetworkEndpoint);
		}

		/// <summary>
		/// Gets the hash code for the instance.
		/// </summary>
		/// <returns>A hash code for the instance.</returns>
		public override int GetHashCode()
		{
			// A null endpoint hashes to 0, consistent with null endpoints comparing equal.
			return (this.NetworkEndpoint != null ? this.NetworkEndpoint.GetHashCode() : 0);
		}

		/// <summary>
		/// Returns a <see cref="System.String"/> that represents this instance.
		/// </summary>
		/// <returns>
		/// A <see cref="System.String"/> that represents this instance.
		/// </returns>
		public override string ToString()
		{
			// A null endpoint yields an empty string.
			return (this.NetworkEndpoint != null ? this.NetworkEndpoint.ToString() : string.Empty);
		}
		#endregion

		#region Properties
		/// <summary>
		/// Gets or sets the release mechanism.
		/// </summary>
		[DataMember(IsRequired = true)]
		public JobReleaseMechanism ReleaseMechanism { get; set; }

		/// <summary>
		/// Gets or sets the network endpoint.
		/// </summary>
		[DataMember(IsRequired = true)]
		public NetworkEndpoint NetworkEndpoint { get; set; }
		#endregion

		#region Version 1.1 Properties
		/// <summary>
		/// Gets or sets the close timeout (in seconds).
		/// </summary>
		[DataMember(Order = 2, IsRequired = false)]
		public int CloseTimeout { get; set; }
		#endregion
	}
}
