/*
 * Maps a contract name and namespace to a CLR type and uses that type to deserialize XML or JSON
 * text whose root type is not known in advance. Lookup tries explicitly registered known types
 * first, then types found by scanning every loaded assembly for exported, non-generic-definition
 * types marked with TAttribute. The scan fills a cached list and runs again on each later lookup
 * miss, adding only new types. Deserialize does not throw: failures are logged and, like
 * unresolved input, return the original text.
 */
using ElteLix.AssetManagement.Library.ExtensionMethods;
using ElteLix.AssetManagement.Library.Logging;
using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using System.Reflection;
using System.Runtime.Serialization.Json;
using System.Text;
using System.Text.RegularExpressions;
using System.Xml;

namespace ElteLix.AssetManagement.Library.Communications
{
    public class CustomDataContractTypeResolver<TAttribute>
        where TAttribute : Attribute
    {
        private const string DefaultClrNamespaceBase = "http://schemas.datacontract.org/2004/07/";

        /// <summary>
        /// Explicitly registered types; the lock on this list also guards the attribute-based list
        /// inside DataContractResolver.
        /// </summary>
        private IList<Type> _knownTypes = new List<Type>();
        private IList<Type> _attributeBasedKnownTypes = new List<Type>();

        public CustomDataContractTypeResolver()
        {
        }

        public CustomDataContractTypeResolver(params Type[] knownTypes)
        {
            knownTypes.ForEach( t => _knownTypes.Add(t) );
        }

        public void AddKnownType(Type knownType)
        {
            lock (_knownTypes)
            {
                if (!_knownTypes.Contains(knownType))
                {
                    _knownTypes.Add(knownType);
                }
            }
        }

        public void RemoveKnownType(Type knownType)
        {
            lock (_knownTypes)
            {
                if (_knownTypes.Contains(knownType))
                {
                    _knownTypes.Remove(knownType);
                }
            }
        }

        /// <summary>
        /// Returns null for a blank namespace, and SingleOrDefault throws when more than one type
        /// in a list matches.
        /// </summary>
        public Type DataContractResolver(string name, string nameSpace)
        {
            if (nameSpace.IsNullOrWhiteSpace())
            {
                return null;
            }

            Func <Type, bool> isType = delegate (Type type)
            {
                var dataContractAttribute = type.GetCustomAttributes(typeof(System.Runtime.Serialization.DataContractAttribute), true).FirstOrDefault().As<System.Runtime.Serialization.DataContractAttribute>();
                // The expected namespace is a base (the attribute's Namespace, else the default
                // CLR base) followed by the CLR namespace; the expected name is the attribute's
                // Name, else the type name.
                string typeNameSpace = (dataContractAttribute != null ? dataContractAttribute.Namespace.IfNullOrEmptyThen(DefaultClrNamespaceBase) : DefaultClrNamespaceBase) + type.Namespace;
                string typeName = dataContractAttribute != null ? dataContractAttribute.Name.IfNullOrEmptyThen(type.Name) : type.Name;

                // A type matches when the name agrees and the namespace equals either the
                // attribute's Namespace exactly or the computed one; for example, class Foo in A.B
                // with no attribute matches name Foo with the default base followed by A.B.
                return (((dataContractAttribute != null) && (nameSpace == dataContractAttribute.Namespace)) || (typeNameSpace.Equals(nameSpace.IfNullOrEmptyThen(DefaultClrNamespaceBase + type.Namespace)))) && (name == typeName);
            };

            Type query = null;
            lock (_knownTypes)
            {
                query = _knownTypes.SingleOrDefault(type => isType(type)).IfNull(() => _attributeBasedKnownTypes.SingleOrDefault(type => isType(type)));
            }

            if (query == null)
            {
                lock (_knownTypes)
                {
                // Rescanning all assemblies picks up types from assemblies loaded since the last
                // scan, and Except keeps cached types from being added twice.
                foreach (Type type in AppDomain.CurrentDomain.GetAssemblies()
                                                             .SelectMany(assembly => assembly.GetExportedTypes())
                                                             .Where(type => type.IsDefined(typeof(TAttribute), true))
                                                             .Where(type => !type.IsGenericTypeDefinition)
                                                             .Except(_attributeBasedKnownTypes))
                {
                    _attributeBasedKnownTypes.Add(type);
                }

                query = _attributeBasedKnownTypes.SingleOrDefault(type => isType(type));
                }
            }

            return query;
        }

        public string Serialize(object obj)
        {
            // The scan runs here only while the cached list is empty, so types from assemblies
            // loaded later are added only by a later lookup miss.
            if (_attributeBasedKnownTypes.Count == 0)
            {
                foreach (Type type in AppDomain.CurrentDomain.GetAssemblies()
                                                             .SelectMany(assembly => assembly.GetExportedTypes())
                                                             .Where(type => type.IsDefined(typeof(TAttribute), true))
                                                             .Where(type => !type.IsGenericTypeDefinition)
                                                             .Except(_attributeBasedKnownTypes))
                {
                    _attributeBasedKnownTypes.Add(type);
                }
            }
                                                                                                     
            // Writes XML under the object's runtime type and passes both type lists as known
            // types, so members declared as a base type can hold any of them.
            return BaseContract.ToXml(obj.GetType(), obj, _knownTypes.Union(_attributeBasedKnownTypes).ToArray());
        }

        [System.Diagnostics.CodeAnalysis.SuppressMessage("Microsoft.Reliability", "CA2000:Dispose objects before losing scope", Justification = "StringReader owned by XmlTextReader")]
        public object Deserialize(string serialization)
        {
            if (string.IsNullOrEmpty(serialization))
            {
                return null;
            }

            try
            {
                // The first non-space character picks the format: { means JSON and < means XML;
                // any other text falls through and is returned as it is.
                if (serialization.Trim().StartsWith("{"))
                {
                    Regex regex = new Regex(BaseContract.JsonTypeHintPattern);
                    Match match = regex.Match(serialization);

                    if (match.Success)
                    {
                        string name = match.Groups["type"].Value;
                        string nameSpace = match.Groups["namespace"].Value;

                        if (nameSpace.StartsWith("#"))
                        {
                            // A leading # marks a CLR namespace, as BaseContract.ToJson writes it,
                            // and is expanded to the default base so it matches the namespace
                            // computed for types without an explicit contract namespace.
                            nameSpace = DefaultClrNamespaceBase + nameSpace.Substring(1);
                        }

                        Type type = DataContractResolver(name, nameSpace);

                        if (type != null)
                        {
                            var dataContractSerializer = new DataContractJsonSerializer(type, _knownTypes.Union(_attributeBasedKnownTypes).ToArray());

                            using (MemoryStream memoryStream = new MemoryStream(Encoding.UTF8.GetBytes(serialization)))
                            {
                                return dataContractSerializer.ReadObject(memoryStream);
                            }
                        }
                    }
                }
                else if (serialization.Trim().StartsWith("<"))
                {
                    var stringReader = new StringReader(serialization);
                    using (XmlTextReader xmlReader = new XmlTextReader(stringReader))
                    {
                        // DTDs are rejected, and no external resources are resolved while reading.
                        xmlReader.DtdProcessing = DtdProcessing.Prohibit;
                        xmlReader.XmlResolver = null;

                        // MoveToContent skips any XML declaration, whitespace or comments and stops
                        // on the root element.
                        if (xmlReader.MoveToContent() == XmlNodeType.Element)
                        {
                            // The root element's name and namespace URI identify the contract
                            // type.
                            Type type = DataContractResolver(xmlReader.Name, xmlReader.NamespaceURI);

                            if (type != null)
                            {
                            var dataContractSerializer = new System.Runtime.Serialization.DataContractSerializer(type, _knownTypes.Union(_attributeBasedKnownTypes).ToArray());
                                return dataContractSerializer.ReadObject(xmlReader);
                            }
                        }
                    }
                }
            }
            catch (Exception exception)
            {
                // Any failure, such as a malformed document or an ambiguous type match, is logged
                // and falls through to returning the original text.
                Logger.LogError(exception);
            }

            // Callers get the input string back whenever it could not be resolved, so they must
            // check the result's type.
            return serialization;
        }
    }

    public class CustomDataContractTypeResolver : CustomDataContractTypeResolver<System.Runtime.Serialization.DataContractAttribute>
    {
        /// <summary>
        /// Treats every DataContract-attributed type in the loaded assemblies as a candidate.
        /// </summary>
        public CustomDataContractTypeResolver()
            : base()
        {
        }
    }
}
