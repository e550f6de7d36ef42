/*
 * Carries diagnostic figures: a size in kilobytes, two raw text outputs, and three Counts sets
 * from the page counter, the operating system and the life counter. Every member is marked
 * EmitDefaultValue = false, so unset fields drop out of the serialized message.
 */
namespace ElteLix.PrintAgent.Contracts
{
    using System.Runtime.Serialization;

    [DataContract(Namespace = "http://www.evritro.com/Beacon")]
    public class ContentsDiagnostics
    {
        private int sizeInKb;
        private string pageCounterOutput;
        private Counts pageCounterCounts;
        private Counts operatingSystemCounts;
        private string lifeCounterOutput;
        private Counts lifeCounterCounts;

        /// <summary>
        /// Default values are not emitted, so a size of 0 is left out just like an unset one, and a
        /// receiver cannot tell zero from missing.
        /// </summary>
        [DataMember(EmitDefaultValue = false)]
        public int SizeInKb
        {
            get { return this.sizeInKb; }
            set { this.sizeInKb = value; }
        }

        [DataMember(EmitDefaultValue = false)]
        public string PageCounterOutput
        {
            get { return this.pageCounterOutput; }
            set { this.pageCounterOutput = value; }
        }

        [DataMember(EmitDefaultValue = false)]
        public Counts PageCounterCounts
        {
            get { return this.pageCounterCounts; }
            set { this.pageCounterCounts = value; }
        }

        [DataMember(EmitDefaultValue = false)]
        public Counts OperatingSystemCounts
        {
            get { return this.operatingSystemCounts; }
            set { this.operatingSystemCounts = value; }
        }

        [DataMember(EmitDefaultValue = false)]
        public string LifeCounterOutput
        {
            get { return this.lifeCounterOutput; }
            set { this.lifeCounterOutput = value; }
        }

        [DataMember(EmitDefaultValue = false)]
        public Counts LifeCounterCounts
        {
            get { return this.lifeCounterCounts; }
            set { this.lifeCounterCounts = value; }
        }
    }
}
