using System;
using System.Collections;
using System.Collections.Generic;
using System.Linq;
using ElteLix.AssetManagement.Asset;
using ElteLix.AssetManagement.Interfaces;
using ElteLix.AssetManagement.Library.Logging;
using ElteLix.AssetManagement.Snmp;
using ElteLix.AssetManagement.Library.Snmp;
using System.Xml.Linq;
using ElteLix.AssetManagement.Library;
using ElteLix.AssetManagement.Library.ExtensionMethods;
using ElteLix.AssetManagement.Configuration;

namespace ElteLix.AssetManagement.AssetDataCollectorProfile
{
    [System.Serializable]
    [System.CodeDom.Compiler.GeneratedCode("xsd", "4.0.30319.33440")]
    [System.ComponentModel.DesignerCategory("code")]
    [System.Xml.Serialization.XmlType(AnonymousType = true)]
    [System.Xml.Serialization.XmlRoot(Namespace = "", IsNullable = false)]
    public class SnmpAssetDataCollector : IAssetDataCollector, IXmlDocumentation
    {
        private readonly object syncObject = new object();

        private string commentField;

        private SnmpValues snmpValuesField;

        private SnmpTable[] snmpTableField;

        private string nameField;

        /// <remarks/>
        public string Comment
        {
            get
            {
                return this.commentField;
            }
            set
            {
                this.commentField = value;
            }
        }

        public SnmpValues SnmpValues
        {
            get
            {
                return this.snmpValuesField;
            }
            set
            {
                this.snmpValuesField = value;
            }
        }

        [System.Xml.Serialization.XmlElement("SnmpTable")]
        public SnmpTable[] SnmpTable
        {
            get
            {
                return this.snmpTableField;
            }
            set
            {
                this.snmpTableField = value;
            }
        }

        [System.Xml.Serialization.XmlAttribute]
        public string name
        {
            get
            {
                return this.nameField;
            }
            set
            {
                this.nameField = value;
            }
        }
        
        private static readonly ISnmpVariableConverter DefaultVariableConverter = new TypeSnmpVariableConverter<String>();

        private static readonly Dictionary<string, ISnmpVariableConverter> DefaultVariableConverters = new Dictionary<string, ISnmpVariableConverter>() 
            { { "int", new TypeSnmpVariableConverter<int>() }, 
              { "long", new TypeSnmpVariableConverter<long>() }, 
              { "bool", new TypeSnmpVariableConverter<bool>() },
              { "string", DefaultVariableConverter },
              { "PrtLocalizedDescriptionStringTC", Snmp.Collectors.PrinterLocalizationVariableConverter.GeneralCurrentLocalization },
              { "PrtConsoleDescriptionStringTC", Snmp.Collectors.PrinterLocalizationVariableConverter.ConsoleLocalization },
            };

        private static readonly Type GenericTypeConverterType = typeof(TypeSnmpVariableConverter<>);

        private IAssetDataCollector ValuesCollector()
        {
            if (SnmpValues != null && SnmpValues.SnmpValue != null && SnmpValues.SnmpValue.Length > 0)
            {
                return AddCollectionObjects(Snmp.SnmpAssetDataCollector.GetValues(SnmpValues.mode, SnmpValues.community), SnmpValues.SnmpValue.OfType<ISnmpAssetDataCollectionObject>(),
                                                                           (c, o) => c.Value(o.objectidentifier, o.name, DefaultVariableConverter, ((ISnmpAssetDataValueCollectionObject)o).alreadycollected == SnmpValueAlreadycollected.Ignore),
                                                                           (c, o) => c.Value(o.objectidentifier, o.name, o.displayhint, ((ISnmpAssetDataValueCollectionObject)o).alreadycollected == SnmpValueAlreadycollected.Ignore),
                                                                           (c, o, t) => c.Value(o.objectidentifier, o.name, t, ((ISnmpAssetDataValueCollectionObject)o).alreadycollected == SnmpValueAlreadycollected.Ignore));
            }
            else
                return null;
        }

        private IEnumerable<IAssetDataCollector> TableCollectors()
        {
            if (SnmpTable != null && SnmpTable.Length >= 0)
            {
                return SnmpTable.Select(table => AddCollectionObjects(Snmp.SnmpAssetDataCollector.GetTable(table.name, table.tableidentifier, table.alreadycollected == SnmpValueAlreadycollected.Ignore, table.community),
                    table.SnmpColumn.OfType<ISnmpAssetDataCollectionObject>(),
                    (c, o) => c.Column(o.objectidentifier, o.name, DefaultVariableConverter),
                    (c, o) => c.Column(o.objectidentifier, o.name, o.displayhint),
                    (c, o, t) => c.Column(o.objectidentifier, o.name, t)));
            }
            else
                return Enumerable.Empty<IAssetDataCollector>();
        }

        internal static IAssetDataCollector AddCollectionObjects(
            ISnmpAssetDataCollector snmpAssetDataCollector,
            IEnumerable<ISnmpAssetDataCollectionObject> collectionObjects,
            Func<ISnmpAssetDataCollector, ISnmpAssetDataCollectionObject, ISnmpAssetDataCollector> defaultObjectCollector,
            Func<ISnmpAssetDataCollector, ISnmpAssetDataCollectionObject, ISnmpAssetDataCollector> displayHintObjectCollector,
            Func<ISnmpAssetDataCollector, ISnmpAssetDataCollectionObject, ISnmpVariableConverter, ISnmpAssetDataCollector> converterObjectCollector)
        {
            foreach (var collectionObject in collectionObjects)
            {
                if (!String.IsNullOrEmpty(collectionObject.displayhint))
                    snmpAssetDataCollector = displayHintObjectCollector(snmpAssetDataCollector, collectionObject);
                else if (!String.IsNullOrEmpty(collectionObject.typename))
                {
                    ISnmpVariableConverter converter = null;
                    Type type = Type.GetType(collectionObject.typename);
                    if (type != null)
                        converter = (Activator.CreateInstance(type) as ISnmpVariableConverter);
                    if (converter == null)
                        converter = DefaultVariableConverter;

                    snmpAssetDataCollector = converterObjectCollector(snmpAssetDataCollector, collectionObject, converter);
                }
                else if (!String.IsNullOrEmpty(collectionObject.datatype))
                {
                    ISnmpVariableConverter converter;
                    if (!DefaultVariableConverters.TryGetValue(collectionObject.datatype, out converter))
                    {
                        Type type = Type.GetType(collectionObject.datatype);
                        if (type != null)
                            converter = (Activator.CreateInstance(GenericTypeConverterType.MakeGenericType(type)) as ISnmpVariableConverter);
                        if (converter == null)
                            converter = DefaultVariableConverter;
                    }

                    snmpAssetDataCollector = converterObjectCollector(snmpAssetDataCollector, collectionObject, converter);
                }
                else
                    snmpAssetDataCollector = defaultObjectCollector(snmpAssetDataCollector, collectionObject);
            }

            return snmpAssetDataCollector;
        }

        private IEnumerable<IAssetDataCollector> assetDataCollectors;

        internal IEnumerable<IAssetDataCollector> AssetDataCollectors
        {
            get
            {
                lock (syncObject)
                {
                    if (assetDataCollectors == null)
                    {
                        var collectors = new List<IAssetDataCollector>();
                        ValuesCollector().IfNotNull(item => collectors.Add(item));
                        TableCollectors().IfNotNull(items => collectors.AddRange(items));

                        assetDataCollectors = collectors;
                    }
                }

                return assetDataCollectors;
            }
        }

        string IAssetDataCollector.Name
        {
            get
            {
                return this.name;
            }
        }

        IMutableAssetData IAssetDataCollector.Collect(IAsset asset, IAssetData assetData, IAssetManagementConfiguration configuration)
        {
            try
            {
                Logger.LogVerbose("[SnmpAssetDataCollector] (IAssetDataCollector.Collect) Executing SNMP asset data collector '{0}' for '{1}'.", this.name, asset.IPAddress);
                IMutableAssetData combinedAssetData = new AssetData();
                foreach (IAssetDataCollector assetDataCollector in AssetDataCollectors)
                    combinedAssetData.Merge(assetDataCollector.Collect(asset, assetData, configuration));

                Logger.LogVerbose("[SnmpAssetDataCollector] (IAssetDataCollector.Collect) Successfully executed SNMP asset data collector '{0}' for '{1}'.", this.name, asset.IPAddress);

                return combinedAssetData;
            }
            catch (Exception exception)
            {
                Logger.LogError(exception, "[SnmpAssetDataCollector] (IAssetDataCollector.Collect) Failed to execute SNMP asset data collector '{0}'.", this.name);
                throw;
            }
        }

        XElement IXmlDocumentation.XmlDocumentation
	    {
            get 
            {
                return XmlDocumentationExtensions.XmlDocumentationElement("SnmpAssetDataCollector").XmlDocumentationAdd(
                           AssetDataCollectors.OfType<IXmlDocumentation>().XmlDocumentationAdd())
                    .XmlDocumentationAdd(
                           String.IsNullOrEmpty(Comment) ? null : new XElement("Comment", Comment));
            }
	    }    
    }
}
