/*
 * Two activity types carry their data in the base Activity's ActivityData: one holds a server name
 * string, the other a DeviceInformation, each exposed through a typed property. Equality is by
 * value: print activities match on server name ignoring case, and device activities match on
 * DeviceId. Each hash code uses the same key as its equality check.
 */
using System;

namespace ElteLix.SecureRelease.Contracts.SecureReleaseService
{
    [Serializable]
    public sealed class PrintActivity : Activity<string>, IEquatable<PrintActivity>
    {
        public PrintActivity(string serverName, string owner, DateTime expiryTimeUtc)
            : base(serverName, owner, expiryTimeUtc)
        {
        }

        public override bool Equals(object obj)
        {
            // The as-cast gives null for any other type, so the typed overload returns false.
            return Equals(obj as PrintActivity);
        }

        public bool Equals(PrintActivity other)
        {
            if (other == null || other.GetType() != GetType())
            {
                return (false);
            }

            return (string.Equals(ServerName, other.ServerName, StringComparison.OrdinalIgnoreCase));
        }

        public override int GetHashCode()
        {
            if (ServerName == null)
            {
                return 0;
            }

            // Upper-casing keeps the hash consistent with case-insensitive equality, so "Print01"
            // and "PRINT01" produce the same hash.
            return ServerName.ToUpperInvariant().GetHashCode();
        }

        public string ServerName
        {
            get{return ActivityData;}
            set{ActivityData = value;}
        }
    }

    [Serializable]
    public sealed class DeviceActivity : Activity<DeviceInformation>, IEquatable<DeviceActivity>
    {
        public DeviceActivity(DeviceInformation device, string owner, DateTime expiryTimeUtc)
            : base(device, owner, expiryTimeUtc)
        {
        }

        public override bool Equals(object obj)
        {
            return Equals(obj as DeviceActivity);
        }

        public bool Equals(DeviceActivity other)
        {
            if (other == null || other.GetType() != GetType())
            {
                return (false);
            }

            // If only one side has a device, the code falls through to the reference check, which
            // is false for two distinct objects.
            if (Device != null && other.Device != null)
            {
                return (Device.DeviceId == other.Device.DeviceId);
            }

            // An activity without a device equals only itself.
            return ReferenceEquals(this, other);
        }

        public override int GetHashCode()
        {
            if (Device == null)
            {
                // Device-less activities all hash to 0, which is consistent with their
                // reference-only equality.
                return 0;
            }

            return Device.DeviceId.GetHashCode();
        }

        public DeviceInformation Device
        {
            get { return ActivityData; }
            set { ActivityData = value; }
        }
    }
}
