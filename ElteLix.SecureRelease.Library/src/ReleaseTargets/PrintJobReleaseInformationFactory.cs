/*
 * Converts DeviceInformation objects to and from an XML string. The string has a DeviceInformation
 * root with Version and Type attributes, and child elements DisplayName, Address, Port, an
 * optional PrintQueueName and an SnmpConnection element. The public serializer writes the root,
 * then the private writer emits the children in that fixed order. Deserialization reads the Type
 * attribute, resolves it to a Type, and the private reader consumes the children in the same
 * order. The two private methods must stay in step, because ReadElementString throws when the next
 * element's name differs from the one requested. The class holds no state, so one shared instance
 * serves all callers.
 */
using System;
using System.Globalization;
using System.IO;
using System.Reflection;
using System.Xml;

using ElteLix.Communications.Contracts;
using ElteLix.Library;
using ElteLix.SecureRelease.Contracts;

namespace ElteLix.SecureRelease.Library.ReleaseTargets
{
    /// <summary>
    /// Serializes/Deserializes <see cref="DeviceInformation"/> objects into xml.
    /// </summary>
    public sealed class PrintJobReleaseInformationFactory : IReleaseInformationProvider
    {
        /// <summary>
        /// Gets the stateless reference to the release information provider.
        /// </summary>
        public static IReleaseInformationProvider Instance
        {
            get { return instance; }
        }

        /// <summary>
        /// Created once when the type initializes; the private constructor below keeps this the
        /// only instance.
        /// </summary>
        static readonly IReleaseInformationProvider instance = new PrintJobReleaseInformationFactory();

        private PrintJobReleaseInformationFactory()
        {
        }

        /// <summary>
        /// Converts a serialized representation of a target object into a <see cref="DeviceInformation"/> object.
        /// </summary>
        /// <param name="deviceId">The identifier for the device.</param>
        /// <param name="serializedDeviceInformation">The serialized representation of a target object; for example, a serialized
        /// representation of a printer object.</param>
        /// <returns>A <see cref="DeviceInformation"/> instance.</returns>
        /// <exception cref="ArgumentNullException">The <paramref name="serializedDeviceInformation"/> is a null reference.</exception>
        /// <exception cref="ArgumentException">The <paramref name="serializedDeviceInformation"/> is zero length or only contains whitespace.</exception>
        public DeviceInformation CreateDeviceInformation(int? deviceId, string serializedDeviceInformation)
        {
            ArgumentValidator.ValidateArgumentNotNullOrEmpty("serializedDeviceInformation", serializedDeviceInformation);

            using (XmlReader xmlReader = XmlReader.Create(new StringReader(serializedDeviceInformation)))
            {
                // Moves onto the first node, which must be the DeviceInformation root so its Type
                // attribute can be read; SerializeDeviceInformation omits the XML declaration, so
                // its own output meets this.
                xmlReader.Read();

                var deviceTypeName = xmlReader.GetAttribute("Type");

                if (deviceTypeName == null)
                {
                    throw new InvalidOperationException(Resources.Strings.InvalidSerializedReleaseTarget);
                }

                // LoadType yields null for a name it cannot resolve, and the reader then falls
                // back to LPR parsing; the Version attribute is never read back.
                var deviceInformation = DeserializeDeviceInformation(xmlReader, LoadType(deviceTypeName));

                // The identifier is not stored in the XML, so the caller's value, possibly null,
                // is applied after parsing.
                deviceInformation.DeviceId = deviceId;

                return deviceInformation;
            }
        }

        /// <summary>
        /// Converts a <see cref="DeviceInformation"/> object into its serialized representation.
        /// </summary>
        /// <param name="objectToSerialize">The <see cref="DeviceInformation"/> object to serialize.</param>
        /// <returns>A serialized representation of a <see cref="DeviceInformation"/> object.</returns>
        /// <exception cref="ArgumentNullException">The <paramref name="objectToSerialize"/> is a null reference.</exception>
        public string SerializeDeviceInformation(DeviceInformation objectToSerialize)
        {
            ArgumentValidator.ValidateArgumentNotNull("objectToSerialize", objectToSerialize);

            var xmlWriterSettings = new XmlWriterSettings();

            xmlWriterSettings.OmitXmlDeclaration = true;

            using (var stringWriter = new StringWriter())
            {
                using (var xmlWriter = XmlWriter.Create(stringWriter, xmlWriterSettings))
                    {
                    // The runtime type of ReleaseInformation, not its declared type, decides the
                    // Type attribute and whether PrintQueueName is written.
                    var targetType = objectToSerialize.ReleaseInformation.GetType();

                    xmlWriter.WriteStartElement( "DeviceInformation");
                    xmlWriter.WriteAttributeString("Version", objectToSerialize.ContractVersion.ToString());
                    // Produces "Full.Type.Name,AssemblyName", the assembly-qualified form that
                    // Type.GetType in LoadType can resolve.
                    xmlWriter.WriteAttributeString("Type", string.Format(CultureInfo.InvariantCulture, "{0},{1}", targetType.FullName, targetType.Assembly.GetName().Name));

                    SerializeDeviceInformation(xmlWriter, objectToSerialize);

                    xmlWriter.WriteEndElement();
                    // The return happens while the XmlWriter is still open, so without this flush
                    // buffered output would be missing from the StringWriter.
                    xmlWriter.Flush();

                    return stringWriter.ToString();
                }
            }
        }

        private DeviceInformation DeserializeDeviceInformation(XmlReader reader, Type releaseInformationType)
        {
            var deviceInformation = new DeviceInformation();

            // Steps from the root onto its first child, DisplayName.
            reader.Read();

            deviceInformation.DisplayName = reader.ReadElementString("DisplayName");

            // Address and Port must follow DisplayName in this order; Port is parsed with the
            // invariant culture to match how it is written.
            var networkEndpoint = new NetworkEndpoint(reader.ReadElementString("Address"), Convert.ToInt32(reader.ReadElementString("Port"), CultureInfo.InvariantCulture));

            // A null type, from an unresolvable Type name, is read as LPR, so the next element
            // must be PrintQueueName.
            if (releaseInformationType == typeof(LprReleaseInformation) || releaseInformationType == null)
            {
                var printQueueName = reader.ReadElementString("PrintQueueName");
                
                deviceInformation.ReleaseInformation = new LprReleaseInformation( networkEndpoint, printQueueName);
            }
            else if (releaseInformationType == typeof(RawReleaseInformation))
            {
                deviceInformation.ReleaseInformation = new RawReleaseInformation(networkEndpoint);
            }
            
            // After the preceding reads the reader sits on the SnmpConnection element, which has
            // attributes only when the writer had SNMP settings; an empty element leaves
            // SnmpConnection unset.
            if (reader.HasAttributes)
            {
                deviceInformation.SnmpConnection = new SnmpConnectionInformation();

                reader.MoveToAttribute("Community");

                deviceInformation.SnmpConnection.Community = reader.Value;

                reader.MoveToAttribute("Port");

                deviceInformation.SnmpConnection.Port = Convert.ToInt32(reader.Value);
            }

            return deviceInformation;
        }

        private void SerializeDeviceInformation(XmlWriter writer, DeviceInformation objectToSerialize)
        {
            writer.WriteElementString("DisplayName", objectToSerialize.DisplayName);
            writer.WriteElementString("Address", objectToSerialize.ReleaseInformation.NetworkEndpoint.Address);
            writer.WriteElementString("Port", objectToSerialize.ReleaseInformation.NetworkEndpoint.Port.ToString(CultureInfo.InvariantCulture));

            // Exact type comparison, so a subclass of LprReleaseInformation gets no PrintQueueName
            // element.
            if (objectToSerialize.ReleaseInformation.GetType() == typeof(LprReleaseInformation))
            {
                writer.WriteElementString("PrintQueueName", ((LprReleaseInformation) objectToSerialize.ReleaseInformation).PrintQueueName);
            }

            // The element is always written, empty when there are no settings, which the reader
            // tells apart by whether it has attributes.
            writer.WriteStartElement("SnmpConnection");

            if (objectToSerialize.SnmpConnection != null)
            {
                writer.WriteAttributeString("Community", objectToSerialize.SnmpConnection.Community);
                writer.WriteAttributeString("Port", objectToSerialize.SnmpConnection.Port.ToString(CultureInfo.InvariantCulture));
            }

            writer.WriteEndElement();
        }

        private Type LoadType(string typeName)
        {
            try
            {
                // Type.GetType returns null for a name it cannot find, and a TypeLoadException is
                // mapped to null too, so both end in the reader's LPR fallback.
                return Type.GetType(typeName);
            }
            catch (TypeLoadException)
            {
                return null;
            }
        }
    }
}
