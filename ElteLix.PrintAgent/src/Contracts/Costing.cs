namespace ElteLix.PrintAgent.Contracts
{
    using System.ComponentModel.DataAnnotations;
    using System.Runtime.Serialization;

    /// <summary>
    /// Paid is required, so a false value is still written out; a null Cost is serialized as a nil
    /// element because EmitDefaultValue keeps its default.
    /// </summary>
    [DataContract(Namespace = "http://www.evritro.com/Beacon")]
    public class Costing
    {
        #region Fields

        private bool paid;
        private decimal? cost;

        #endregion Fields

        #region Constructors

        /// <summary>
        /// Initializes a new instance of the <see cref="Costing"/> class.
        /// </summary>
        public Costing()
        {
        }

        #endregion Constructors

        #region Properties

        /// <summary>
        /// Gets or sets a value indicating whether this instance is paid.
        /// </summary>
        [DataMember(IsRequired = true)]
        [Required]
        public bool Paid
        {
            get { return this.paid; }
            set { this.paid = value; }
        }

        /// <summary>
        /// Gets or sets the cost.
        /// </summary>
        /// <value>The cost.</value>
        [DataMember]
        public decimal? Cost
        {
            get { return this.cost; }
            set { this.cost = value; }
        }

        #endregion Properties
    }
}
