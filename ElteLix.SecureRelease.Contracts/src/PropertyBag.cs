namespace ElteLix.SecureRelease.Contracts
{
    using System;
    using System.Collections.Generic;
    using System.Globalization;
    using System.Linq;
    using System.Runtime.Serialization;
    using System.Xml.Linq;
    using Communications.Contracts;

    /// <summary>
    /// Represents a serializable collection of key/value pairs of type Property
    /// </summary>
    [DataContract(Namespace = Constants.Namespace)]
    [Serializable]
    public class PropertyBag : BaseDataContract
    {
        /// <summary>
        /// Keys are Property.Name, compared with the default ordinal, case-sensitive comparer.
        /// There is at most one entry per name.
        /// </summary>
        private Dictionary<string, Property> properties = new Dictionary<string, Property>();

        /// <summary>
        /// Determines whether the PropertyBag contains a specific key.
        /// </summary>
        /// <param name="name">The name of the property.</param>
        /// <returns><c>true</c> if the PropertyBag contains an element with the specified key; otherwise, <c>false</c>.</returns>
        public bool ContainsProperty(string name)
        {
            // A null name throws rather than returning false.
            ArgumentValidator.ValidateArgumentNotNull("name", name);
            return properties.ContainsKey(name);
        }

        /// <summary>
        /// Gets a Property from the PropertyBag given its name.
        /// </summary>
        /// <param name="name">The name of the Property to return.</param>
        /// <returns>An instance of a Property that was found.</returns>
        public Property GetProperty(string name)
        {
            ArgumentValidator.ValidateArgumentNotNull("name", name);
            // An absent name throws KeyNotFoundException from the dictionary.
            return properties[name];
        }

        /// <summary>
        /// Gets a Property, expressed as an generic type, from the PropertyBag given its name.
        /// </summary>
        /// <typeparam name="T">The type of the property to retrieve.</typeparam>
        /// <param name="name">The name of the Property to return.</param>
        /// <returns>An instance of the Property identified by the name argument.</returns>
        public T GetProperty<T>(string name)
        {
            // For reference types an absent name gives default(T), for example null for string.
            // Otherwise the stored value is cast to T, which must match the recorded type exactly
            // for value types: an Int32 value cannot be unboxed as long.
            return ContainsProperty(name) || typeof(T).IsValueType ? (T)GetProperty(name).Value : default(T);
        }

        /// <summary>
        /// Remove a Property from the collections.
        /// </summary>
        /// <param name="name">The name of the Property to remove.</param>
        public void RemoveProperty(string name)
        {
            ArgumentValidator.ValidateArgumentNotNull("name", name);
            // Removing an absent name does nothing.
            properties.Remove(name);
        }

        /// <summary>
        /// Add or update a generic typed value to the Property from the collections with the specified name.
        /// </summary>
        /// <typeparam name="T">The type of the property to use to update the Property collection.</typeparam>
        /// <param name="propertyName">Name of the Property to update.</param>
        /// <param name="propertyValue">The typed value to update the Property.Value member with.</param>
        public void SetProperty<T>(string propertyName, T propertyValue)
        {
            // The TypeCode comes from the static type T, not from the value. A boxed int passed as
            // T = object records TypeCode.Object, and T = int? also records Object.
            this.SetProperty(new Property(Type.GetTypeCode(typeof(T)), propertyName, propertyValue));
        }

        /// <summary>
        /// Add or update a boolean value to the Property from the collections with the specified name.
        /// </summary>
        /// <param name="propertyName">Name of the Property to update.</param>
        /// <param name="propertyValue">The boolean value to update the Property.Value member with.</param>
        public void SetProperty(string propertyName, bool propertyValue)
        {
            // The typed overloads fix the recorded TypeCode to Boolean, DateTime, Int32, Int64 or
            // String.
            this.SetProperty<bool>(propertyName, propertyValue);
        }

        /// <summary>
        /// Add or update a DateTime value to the Property from the collections with the specified name.
        /// </summary>
        /// <param name="propertyName">Name of the Property to update.</param>
        /// <param name="propertyValue">The DateTime value to update the Property.Value member with.</param>
        public void SetProperty(string propertyName, DateTime propertyValue)
        {
            this.SetProperty<DateTime>(propertyName, propertyValue);
        }

        /// <summary>
        /// Add or update a integer value to the Property from the collections with the specified name.
        /// </summary>
        /// <param name="propertyName">Name of the Property to update.</param>
        /// <param name="propertyValue">The integer value to update the Property.Value member with.</param>
        public void SetProperty(string propertyName, int propertyValue)
        {
            this.SetProperty<int>(propertyName, propertyValue);
        }

        /// <summary>
        /// Add or update a long value to the Property from the collections with the specified name.
        /// </summary>
        /// <param name="propertyName">Name of the Property to update.</param>
        /// <param name="propertyValue">The long value to update the Property.Value member with.</param>
        public void SetProperty(string propertyName, long propertyValue)
        {
            this.SetProperty<long>(propertyName, propertyValue);
        }

        /// <summary>
        /// Add or update a string value to the Property from the collections with the specified name.
        /// </summary>
        /// <param name="propertyName">Name of the Property to update.</param>
        /// <param name="propertyValue">The string value to update the Property.Value member with.</param>
        public void SetProperty(string propertyName, string propertyValue)
        {
            this.SetProperty<string>(propertyName, propertyValue);
        }

        /// <summary>
        /// Add or Update a Property in the collections.
        /// </summary>
        /// <param name="property">The Property to add.</param>
        public void SetProperty(Property property)
        {
            // Both the property and its value must be non-null, so SetProperty(name, (string)null)
            // throws. Use RemoveProperty to clear a value.
            ArgumentValidator.ValidateArgumentNotNull("property", property);
            if (property.Value == null)
            {
                throw new ArgumentNullException("property.Value");
            }

            // Adding or replacing keeps one entry per name, and the last value set wins. A null
            // Name throws from ContainsKey.
            if (properties.ContainsKey(property.Name))
            {
                properties[property.Name] = property;
            }
            else
            {
                properties.Add(property.Name, property);
            }
        }

        /// <summary>
        /// Gets or sets the collection of properties as a name/value collection.
        /// </summary>
        [DataMember(IsRequired = true)]
        public IDictionary<string, Property> Properties
        {
            // Returns the live dictionary. Entries added through it skip the null-value check in
            // SetProperty.
            get { return properties; }
            // The incoming dictionary is copied, so later changes to it do not reach the bag. A
            // null value throws ArgumentNullException.
            set { properties = new Dictionary<string, Property>(value); }
        }

        /// <summary>
        /// Gets or sets the PropertyBag contents in XML format. This is used for serializing the contract for WCF communications.
        /// </summary>
        public string PropertiesXml
        {
            get { return GetPropertiesAsXml(); }
            set { SetPropertiesFromXml(value); }
        }

        /// <summary>
        /// Gets or sets a Property on the PropertyBag instance.
        /// </summary>
        /// <param name="name">The name of the Property to get or update.</param>
        /// <returns>An instance of Property if this collection contains a Property with the given <paramref name="name"/>.</returns>
        /// <exception cref="ArgumentNullException">Thrown if the Property does not exist in this collection.</exception>
        /// <exception cref="ArgumentException">Thrown if the Name property of the Property instance being set does not match the <paramref name="name"/> argument.</exception>
        public Property this[string name]
        {
            get { return GetProperty(name); }

            set
            {
                // Keeps each key equal to its Property.Name. Setting bag["a"] to a property named
                // "b" throws.
                if (name != value.Name)
                {
                    throw new ArgumentException(
                        string.Format(
                            CultureInfo.CurrentCulture, 
							ElteLix.SecureRelease.Contracts.Resources.Strings.ErrorPropertyNameMismatch, 
                            name, 
                            value.Name), 
                        "name");
                }

                SetProperty(value);
            }
        }

        /// <summary>
        /// Serializes the PropertyBag to an XML-equivalent string representation.
        /// </summary>
        /// <returns>A XML string that represents the contents of the PropertyBag.</returns>
        private string GetPropertiesAsXml()
        {
            // Example output: <Properties Version="1.0"><Property Name="Copies" Value="2"
            // TypeCode="Int32" /></Properties>. XAttribute writes values in XML form, for example
            // a bool as "true", which the reader below converts back.
            return new XElement(
                "Properties",
                new XAttribute("Version", "1.0"),
                from p in properties.Values
                select new XElement(
                    "Property",
                    new XAttribute("Name", p.Name),
                    new XAttribute("Value", p.Value),
                    new XAttribute("TypeCode", p.TypeCode))).ToString(SaveOptions.DisableFormatting);
        }

        /// <summary>
        /// Deserializes the PropertyBag from an XML-equivalent string representation.
        /// </summary>
        /// <param name="propertiesXml">The XML string representing the contents of the PropertyBag.</param>
        private void SetPropertiesFromXml(string propertiesXml)
        {
            ArgumentValidator.ValidateArgumentNotNull("propertiesXml", propertiesXml);

            // Parsing fills a separate dictionary, so malformed XML or a failing entry leaves the
            // bag unchanged.
            var parsed = new Dictionary<string, Property>();
            // Every child element is read whatever its name. The Version attribute is not checked.
            foreach (var propertyXml in XElement.Parse(propertiesXml).Elements())
            {
                var name = (string)propertyXml.Attribute("Name");
                // TypeCode is parsed by enum name, case-sensitively. A missing attribute passes
                // null to Enum.Parse, which throws.
                var typeCode = (TypeCode)Enum.Parse(typeof(TypeCode), (string)propertyXml.Attribute("TypeCode"), false);
                // Values are converted with the invariant culture, so the same text gives the same
                // value on every machine, for example "2" with Int32 gives 2.
                var value = Convert.ChangeType((string)propertyXml.Attribute("Value"), typeCode, CultureInfo.InvariantCulture);
                // A name that appears twice makes Add throw ArgumentException.
                parsed.Add(name, new Property(typeCode, name, value));
            }

            properties.Clear();
            foreach (var pair in parsed)
            {
                properties.Add(pair.Key, pair.Value);
            }
        }
    }
}
