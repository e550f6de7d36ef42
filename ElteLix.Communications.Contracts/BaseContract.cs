/*
 * Turns contracts into UTF-8 text and back using the DataContract serializers, as XML or JSON. The
 * instance writers use the object's runtime type, so a derived contract writes all of its members.
 * The static readers take the target type as T, and the XML reader can also take known types for
 * derived types that may appear in a payload.
 */
using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using System.Runtime.Serialization;
using System.Runtime.Serialization.Json;
using System.Text;

namespace ElteLix.Communications.Contracts
{
    /// <summary>
    /// Base of every contract: writes itself as DataContract XML or JSON and reads those back.
    /// </summary>
    [DataContract(Namespace = Constants.Namespace)]
    [Serializable]
    public abstract class BaseContract
    {
        protected BaseContract()
        {
        }

        public static T FromXml<T>(string xml)
        {
            // With no known types, an XML payload that holds an undeclared derived type cannot be
            // read.
            return FromXml<T>(xml, Enumerable.Empty<Type>());
        }

        public static T FromXml<T>(string xml, IEnumerable<Type> knownTypes)
        {
            // An empty string is rejected the same way as null.
            if (string.IsNullOrEmpty(xml))
            {
                throw new ArgumentNullException("xml");
            }

            // The root element must match T's data contract name and namespace, or ReadObject
            // throws.
            var dataContractSerializer = new DataContractSerializer(typeof(T), knownTypes);
            using (MemoryStream memoryStream = new MemoryStream(Encoding.UTF8.GetBytes(xml)))
            {
                return (T)dataContractSerializer.ReadObject(memoryStream);
            }
        }

        public virtual string ToXml()
        {
            // GetType() is used rather than BaseContract, so the derived members are written.
            return ToXml(GetType(), this, Enumerable.Empty<Type>());
        }

        /// <summary>
        /// Output is UTF-8 text of the DataContractSerializer XML for graph, read as the given
        /// type.
        /// </summary>
        public static string ToXml(Type type, object graph, IEnumerable<Type> knownTypes)
        {
            var dataContractSerializer = new DataContractSerializer(type, knownTypes);
            using (MemoryStream memoryStream = new MemoryStream())
            {
                dataContractSerializer.WriteObject(memoryStream, graph);
                var data = memoryStream.ToArray();
                // The serializer writes UTF-8 bytes, which are decoded back into a string here.
                return Encoding.UTF8.GetString(data, 0, data.Length);
            }
        }

        public static T FromJson<T>(string json)
        {
            // An empty string is rejected the same way as null.
            if (string.IsNullOrEmpty(json))
            {
                throw new ArgumentNullException("json");
            }

            // No known types are given, so a JSON payload must hold exactly T's contract.
            var dataContractSerializer = new DataContractJsonSerializer(typeof(T));
            using (MemoryStream memoryStream = new MemoryStream(Encoding.UTF8.GetBytes(json)))
            {
                return (T)dataContractSerializer.ReadObject(memoryStream);
            }
        }

        public virtual string ToJson()
        {
            // This uses the runtime type, the same as ToXml.
            DataContractJsonSerializer dataContractSerializer = new DataContractJsonSerializer(GetType());
            using (MemoryStream memoryStream = new MemoryStream())
            {
                dataContractSerializer.WriteObject(memoryStream, this);
                byte[] data = memoryStream.ToArray();
                return Encoding.UTF8.GetString(data, 0, data.Length);
            }
        }
    }
}
