/*
 * Holds one print job's identity, owner, group, spool path, state, submission time and a
 * name-keyed set of JobProperty values, and exposes them to data-contract serialization. Equality
 * and hashing rest on Identifier alone. Properties are edited through AddProperty and
 * RemoveProperty, replaced whole through the Properties setter, or round-tripped as a compact XML
 * string through PropertiesXml, whose getter and setter call the private writer and reader.
 */
using System;
using System.Collections.Generic;
using System.Globalization;
using System.Linq;
using System.Runtime.Serialization;
using System.Xml.Linq;
using ElteLix.SecureRelease.Contracts.SecureReleaseService.WorkstationJobServiceCompatibility;

namespace ElteLix.SecureRelease.Contracts.SecureReleaseService.WorkstationJobServiceCompatibility
{
    [Serializable]
    [DataContract(Namespace = "http://schemas.vendor.example/Blueprint/Contracts")]
    [KnownType(typeof(JobProperty))]
    public class JobInformation : IEquatable<JobInformation>
    {
        private JobStates jobState;
        private DateTime submissionTime;
        private Dictionary<string, JobProperty> properties = new Dictionary<string, JobProperty>();

        public JobInformation()
        {
        }

        public JobInformation(JobStates state)
        {
            jobState = state;
        }

        [DataMember(IsRequired = true)]
        public Guid Identifier { get; set; }

        [DataMember(IsRequired = true)]
        public string Owner { get; set; }

        [DataMember(IsRequired = true)]
        public string PrintGroup { get; set; }

        [DataMember(IsRequired = false)]
        public string SpoolFilePath { get; set; }

        /// <summary>
        /// Serialized under the name JobState; State reads and writes the same field but is not a
        /// data member itself, so the state travels only through this private property.
        /// </summary>
        [DataMember]
        private JobStates JobState
        {
            get { return jobState; }

            set { jobState = value; }
        }

        public JobStates State
        {
            get
            {
                return jobState;
            }

            set
            {
                jobState = value;
            }
        }

        [DataMember(IsRequired = true)]
        public DateTime SubmissionTime
        {
            get
            {
                return submissionTime;
            }

            set
            {
                // UTC values are rejected, while an Unspecified value keeps its clock reading and
                // is only relabeled, so 09:00 Unspecified is stored as 09:00 Local.
                if ((value.Kind != DateTimeKind.Local) && (value.Kind != DateTimeKind.Unspecified))
                {
                    throw new ArgumentException("The supplied job submission time was not in local time.", "value");
                }

                submissionTime = DateTime.SpecifyKind(value, DateTimeKind.Local);
            }
        }

        [DataMember]
        public IDictionary<string, JobProperty> Properties
        {
            get
            {
                return properties;
            }

            set
            {
                // Copies the incoming dictionary, so later changes to the caller's instance do not
                // reach this job, whereas the getter hands out the live field.
                properties = new Dictionary<string, JobProperty>(value);
            }
        }

        public string PropertiesXml
        {
            get
            {
                return this.GetPropertiesAsXml();
            }

            set
            {
                this.SetPropertiesFromXml(value);
            }
        }

        public void AddProperty(JobProperty jobProperty)
        {
            if (jobProperty == null)
            {
                throw new ArgumentNullException("jobProperty");
            }

            // An existing name has its entry replaced instead of making Add throw.
            if (properties.ContainsKey(jobProperty.Name))
            {
                properties[jobProperty.Name] = jobProperty;
            }
            else
            {
                properties.Add(jobProperty.Name, jobProperty);
            }
        }

        public override bool Equals(object obj)
        {
            return this.Equals(obj as JobInformation);
        }

        public virtual bool Equals(JobInformation other)
        {
            // Requires the exact same runtime type, so a derived instance never equals a base
            // instance even with the same Identifier.
            if (object.ReferenceEquals(other, null)
                || (other.GetType() != this.GetType()))
            {
                return false;
            }

            return Identifier.Equals(other.Identifier);
        }

        public override int GetHashCode()
        {
            return Identifier.GetHashCode();
        }

        private string GetPropertiesAsXml()
        {
            // Writes a Properties root with Version 1.0 and one Property element per entry,
            // carrying the Name, Value and TypeCode attributes that SetPropertiesFromXml reads
            // back.
            XElement element =
                new XElement(
                    XName.Get("Properties"),
                    new XAttribute(XName.Get("Version"), "1.0"),
                    from p in this.properties.Values
                    select
                        new XElement(
                            XName.Get("Property"),
                            new XAttribute(XName.Get("Name"), p.Name),
                            new XAttribute(XName.Get("Value"), p.Value),
                            new XAttribute(XName.Get("TypeCode"), p.TypeCode)));

            return element.ToString(SaveOptions.DisableFormatting);
        }

        public void RemoveProperty(string name)
        {
            if (name == null)
            {
                throw new ArgumentNullException("name");
            }

            properties.Remove(name);
        }

        private void SetPropertiesFromXml(string propertiesXml)
        {
            if (propertiesXml == null)
            {
                throw new ArgumentNullException("propertiesXml");
            }

            // Parsing into a separate dictionary means malformed XML or a repeated Name throws
            // before the existing properties are touched.
            var parsed = new Dictionary<string, JobProperty>();

            var root = XElement.Parse(propertiesXml);

            // Every child is read whatever its element name, and neither the root name nor Version
            // is checked.
            foreach (var element in root.Elements())
            {
                var propertyName = (string)element.Attribute("Name");

                // TypeCode is parsed from its enum name, such as Int32, and the Value text is then
                // converted with the invariant culture, so Value 42 with TypeCode Int32 comes back
                // as an int.
                var propertyType = (TypeCode)Enum.Parse(typeof(TypeCode), (string)element.Attribute("TypeCode"));
                
                var propertyValue = Convert.ChangeType((string)element.Attribute("Value"), propertyType, CultureInfo.InvariantCulture);

                parsed.Add(propertyName, new JobProperty() { Name = propertyName, TypeCode = propertyType, Value = propertyValue });
            }

            // Refills the existing dictionary rather than assigning parsed, so a reference taken
            // earlier from the Properties getter sees the new contents.
            properties.Clear();
            foreach (var pair in parsed)
            {
                properties.Add(pair.Key, pair.Value);
            }
        }
    }
}
