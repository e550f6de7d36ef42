/*
 * Abstract serializable base that pairs typed activity data with an owner and a UTC expiry time;
 * only derived types can read or set the data.
 */
namespace ElteLix.SecureRelease.Contracts.SecureReleaseService
{
    using System;

    [Serializable]
    public abstract class Activity<T>
    {
        public Activity()
        {
        }

        public Activity(T activityData, string owner, DateTime expiryTimeUtc)
        {
            // Both checks run before any property is assigned.
            ArgumentValidator.ValidateArgumentNotNullOrEmpty("owner", owner);
            ArgumentValidator.ValidateArgumentNotNull("activityData", activityData);

            ActivityData = activityData;
            Owner = owner;
            ExpiryTimeUtc = expiryTimeUtc;
        }

        public DateTime ExpiryTimeUtc { get; set; }

        public string Owner { get; set; }

        protected T ActivityData { get; set; }
    }
}
