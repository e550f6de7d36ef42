namespace ElteLix.SecureRelease.Contracts
{
    using System;
    using System.Runtime.Serialization;

    /// <summary>
    /// Contains the source of a job, for example, native, mobile, or VPS.
    /// </summary>
    [Serializable]
    [DataContract(Namespace = Constants.ContractsNamespace)]
    public sealed class JobSource
    {
        /// <summary>
        /// The instance of a Native job source
        /// </summary>
        public static readonly JobSource Native = (JobSource)0;

        /// <summary>
        /// The instance of a Mobile Print job source
        /// </summary>
        public static readonly JobSource MobilePrint = (JobSource)1;

        /// <summary>
        /// The instance of a VPSX job source
        /// </summary>
        public static readonly JobSource VPSX = (JobSource)2;

        /// <summary>
        /// The instance of a Mobile Print (VPSX) job source
        /// </summary>
        public static readonly JobSource MobilePrintVPSX = (JobSource)3;

        /// <summary>
        /// Initializes a new instance of the <see cref="JobSource"/> class.
        /// </summary>
        /// <param name="value">The value.</param>
        public JobSource(int value)
        {
            // Any int is accepted. Values outside 0 to 3 are kept and shown as plain numbers.
            this.Value = value;
        }

        /// <summary>
        /// Gets or sets the value.
        /// </summary>
        /// <value>The value.</value>
        [DataMember(IsRequired = true)]
        public int Value { get; set; }

        /// <summary>
        /// Returns a <see cref="System.String"/> that represents this instance.
        /// </summary>
        /// <returns>
        /// A <see cref="System.String"/> that represents this instance.
        /// </returns>
        public override string ToString()
        {
            // An unknown value prints as its number, so 7 gives "7".
            switch (this.Value)
            {
                case 0:
                    return "Native";
                case 1:
                    return "MobilePrint";
                case 2:
                    return "VPSX";
                case 3:
                    return "MobilePrintVPSX";
                default:
                    return this.Value.ToString();
            }
        }

        /// <summary>
        /// Returns an array containing all the known associated values.
        /// </summary>
        /// <returns>An array containing all known</returns>
        public static JobSource[] GetKnownValues()
        {
            // Each call returns a new array that holds the shared static instances.
            return new[]
                       {
                           JobSource.Native,
                           JobSource.MobilePrint,
                           JobSource.VPSX,
                           JobSource.MobilePrintVPSX
                       };
        }

        /// <summary>
        /// Determines whether [the left hand] is [equivalent to the right]
        /// </summary>
        /// <param name="lhs">The LHS.</param>
        /// <param name="rhs">The RHS.</param>
        /// <returns><c>true</c> if [is equal to] [the specified left hand]; otherwise, <c>false</c>.</returns>
        public static bool operator ==(JobSource lhs, JobSource rhs)
        {
            // Equality is by Value, not by reference. new JobSource(1) == JobSource.MobilePrint is
            // true. This check also makes null == null true.
            if (ReferenceEquals(lhs, rhs))
            {
                return true;
            }

            #region handle nulls
            // Exactly one side is null here, so they are unequal.
            if (ReferenceEquals(lhs, null) || ReferenceEquals(rhs, null))
            {
                return false;
            }
            #endregion

            return lhs.Value == rhs.Value;
        }

        /// <summary>
        /// Determines whether [two instances are not equivalent] [the specified left hand].
        /// </summary>
        /// <param name="lhs">The LHS.</param>
        /// <param name="rhs">The RHS.</param>
        /// <returns><c>true</c> if [is not equal to] [the specified left hand]; otherwise, <c>false</c>.</returns>
        public static bool operator !=(JobSource lhs, JobSource rhs)
        {
            return !(lhs == rhs);
        }

        /// <summary>
        /// Performs an implicit conversion from <see cref="System.Int32"/> to <see cref="JobSource"/>.
        /// </summary>
        /// <param name="value">The value.</param>
        /// <returns>The result of the conversion.</returns>
        public static implicit operator JobSource(int value)
        {
            // Each conversion creates a new instance. The static known values are built this way,
            // and == compares them by Value.
            return new JobSource(value);
        }

        /// <summary>
        /// Performs an explicit conversion from <see cref="JobSource"/> to <see cref="System.Int32"/>.
        /// </summary>
        /// <param name="source">The source.</param>
        /// <returns>The result of the conversion.</returns>
        public static explicit operator int(JobSource source)
        {
            // A null source throws NullReferenceException.
            return source.Value;
        }

        /// <summary>
        /// Determines whether the specified <see cref="System.Object"/> is equal to this instance.
        /// </summary>
        /// <param name="obj">The <see cref="System.Object"/> to compare with this instance.</param>
        /// <returns>
        /// <c>true</c> if the specified <see cref="System.Object"/> is equal to this instance; otherwise, <c>false</c>.
        /// </returns>
        public override bool Equals(object obj)
        {
            // Any object that is not a JobSource becomes null and compares unequal.
            return this == obj as JobSource;
        }

        /// <summary>
        /// Returns a hash value for this instance.
        /// </summary>
        /// <returns>
        /// A hash value for this instance, suitable for use in hashing algorithms and data structures like a hash table.
        /// </returns>
        public override int GetHashCode()
        {
            // Hashing by Value matches the Value-based equality of == and Equals.
            return this.Value.GetHashCode();
        }
    }
}
