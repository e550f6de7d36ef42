/*
 * Serializes contract objects to and from XML with DataContractSerializer and to and from JSON
 * with DataContractJsonSerializer, passing text through UTF-8 byte streams. The instance ToXml and
 * ToJson overloads funnel into the static versions and use the runtime type unless a type is
 * given. JSON output can optionally get a leading "__type" member naming the contract, in the same
 * shape the shared type-hint pattern recognises when the text is read back.
 */
using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using System.Runtime.Serialization;
using System.Runtime.Serialization.Json;
using System.Text;
using System.Text.RegularExpressions;
using ElteLix.AssetManagement.Library.ExtensionMethods;

namespace ElteLix.AssetManagement.Library.Communications
{
    [DataContract]
    public abstract class BaseContract : PropertyNotifications
    {
        /// <summary>
        /// Matches JSON text that opens an object whose first member is "__type":"Name:Namespace",
        /// capturing the name as type and the namespace, optionally prefixed with #, as namespace;
        /// whatever follows is ignored.
        /// </summary>
        public const string JsonTypeHintPattern = "\\s*{\\s*\"__type\"\\s*:\\s*\"(?<type>\\w*):(?<namespace>#?[\\w\\.]*)\".*";

        protected BaseContract()
        {
        }

        public static T FromXml<T>(string xml)
        {
            return FromXml<T>(xml, Enumerable.Empty<Type>());
        }

        public static T FromXml<T>(string xml, IEnumerable<Type> knownTypes)
        {
            if (string.IsNullOrEmpty(xml))
            {
                // Empty text is rejected with the same exception as null, before any serializer is
                // built.
                throw new ArgumentNullException("xml");
            }

            var dataContractSerializer = new DataContractSerializer(typeof(T), knownTypes);
            using (MemoryStream memoryStream = new MemoryStream(Encoding.UTF8.GetBytes(xml)))
            {
                return (T)dataContractSerializer.ReadObject(memoryStream);
            }
        }

        public virtual string ToXml()
        {
            return ToXml(GetType());
        }

        public string ToXml(Type type)
        {
            return ToXml(type, Enumerable.Empty<Type>());
        }

        public string ToXml(Type type, IEnumerable<Type> knownTypes)
        {
            return BaseContract.ToXml(type, this, knownTypes);
        }

        public static string ToXml(Type type, object graph, IEnumerable<Type> knownTypes)
        {
            var dataContractSerializer = new DataContractSerializer(type, knownTypes);
            using (MemoryStream memoryStream = new MemoryStream())
            {
                dataContractSerializer.WriteObject(memoryStream, graph);
                var data = memoryStream.ToArray();
                return Encoding.UTF8.GetString(data, 0, data.Length);
            }
        }

        public static T FromJson<T>(string json)
        {
            return FromJson<T>(json, Enumerable.Empty<Type>());
        }

        public static T FromJson<T>(string json, IEnumerable<Type> knownTypes)
        {
            if (string.IsNullOrEmpty(json))
            {
                throw new ArgumentNullException("json");
            }

            var dataContractSerializer = new DataContractJsonSerializer(typeof(T), knownTypes);
            using (MemoryStream memoryStream = new MemoryStream(Encoding.UTF8.GetBytes(json)))
            {
                return (T)dataContractSerializer.ReadObject(memoryStream);
            }
        }

        public virtual string ToJson()
        {
            return this.ToJson(GetType());
        }

        public string ToJson(Type type)
        {
            // This overload never adds a type hint.
            return ToJson(type, Enumerable.Empty<Type>(), false);
        }

        public string ToJson(Type type, IEnumerable<Type> knownTypes, bool emitTypeInformation)
        {
            return BaseContract.ToJson(type, this, knownTypes, emitTypeInformation);
        }

        public static string ToJson(Type type, object graph, IEnumerable<Type> knownTypes, bool emitTypeInformation)
        {
            DataContractJsonSerializer dataContractSerializer = new DataContractJsonSerializer(type, knownTypes);
            using (MemoryStream memoryStream = new MemoryStream())
            {
                dataContractSerializer.WriteObject(memoryStream, graph);
                byte[] data = memoryStream.ToArray();
                string jsonString = Encoding.UTF8.GetString(data, 0, data.Length);

                // Some WCF services require type hint information for proper deserialization
                if (!jsonString.IsNullOrWhiteSpace() 
                    && emitTypeInformation 
                    && !new Regex("\\A" + JsonTypeHintPattern).Match(jsonString).Success)
                {
                    // Reached only when a hint is requested, the output is non-blank and it does
                    // not already start with a hint. The defaults are the CLR type name and "#"
                    // plus the CLR namespace, and a non-blank Name or Namespace on the type's
                    // DataContractAttribute replaces that part whole; for class Foo in namespace
                    // A.B with no attribute the hint is "__type":"Foo:#A.B".
                    string name = type.Name;
                    string @namespace = "#" + type.Namespace;
                    DataContractAttribute dataContractAttribute = type.GetCustomAttributes(typeof(DataContractAttribute), true).SingleOrDefault().As<DataContractAttribute>();
                    if (dataContractAttribute != null)
                    {
                        if (!dataContractAttribute.Name.IsNullOrWhiteSpace())
                        {
                            name = dataContractAttribute.Name;
                        }

                        if (!dataContractAttribute.Namespace.IsNullOrWhiteSpace())
                        {
                            @namespace = dataContractAttribute.Namespace;
                        }
                    }

                    // The trailing comma is dropped below when the object has no members.
                    string type_hint = string.Format("\"__type\":\"{0}:{1}\",", name, @namespace);

                    //Insert type hint information into JSON string
                    var startingIndex = jsonString.TrimStart().StartsWith("{") ? jsonString.IndexOf('{') : -1;
                    // Only output that starts with an object gets the hint; an array or a plain
                    // value leaves startingIndex at -1 and the text unchanged.
                    if (startingIndex >= 0)
                    {
                        if (jsonString.Substring(startingIndex + 1).TrimStart().StartsWith("}"))
                        {
                            // With the earlier Foo example, {} becomes {"__type":"Foo:#A.B"},
                            // while {"x":1} becomes {"__type":"Foo:#A.B","x":1}.
                            type_hint = type_hint.TrimEnd(',');
                        }

                        // Inserting right after the first brace makes the hint the object's first
                        // member, which the type-hint pattern requires.
                        jsonString = jsonString.Insert(startingIndex + 1, type_hint);
                    }
                }

                return jsonString;
            }
        }
    }
}
