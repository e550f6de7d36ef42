/*
 * Holds the XML namespace URIs, short prefixes, root element names and schema version strings used
 * by the print output documents. It also builds an XmlNamespaceManager that binds each of the five
 * prefixes to its namespace URI. The parameterless overload creates an empty XmlDocument only to
 * obtain a name table. Callers that run XPath against a particular document should pass that
 * document instead, so the manager is built on that document's name table.
 */
using System;
using System.Xml;
using System.Xml.XPath;

namespace ElteLix.PrintAgent
{
    internal sealed class NamespaceConstants
    {
        /// <summary>
        /// The private constructor keeps the class from being instantiated, so it is used only
        /// through its static members and constants.
        /// </summary>
        private NamespaceConstants()
        { }

        public static XmlNamespaceManager FormXmlNamespaceManager()
        {
            IXPathNavigable document = new XmlDocument();

            return FormXmlNamespaceManager(document);
        }

        public static XmlNamespaceManager FormXmlNamespaceManager(IXPathNavigable document)
        {
            if (document == null)
            {
                throw new ArgumentNullException("document");
            }

            // The manager is created on the navigator's NameTable so that it shares name
            // atomization with the document being queried.
            XmlNamespaceManager manager = new XmlNamespaceManager(document.CreateNavigator().NameTable);

            // All five prefix and URI pairs are registered here, so XPath expressions built with
            // this manager may use cb, lpb, lp, pjb or pj.
            manager.AddNamespace(CompositeBatchPrefix, CompositeBatch);
            manager.AddNamespace(LogicalPrinterBatchPrefix, LogicalPrinterBatch);
            manager.AddNamespace(LogicalPrinterPrefix, LogicalPrinter);
            manager.AddNamespace(PrintJobBatchPrefix, PrintJobBatch);
            manager.AddNamespace(PrintJobPrefix, PrintJob);

            return manager;
        }

        public const string CompositeBatch = "http://www.evritro.com/OutputManagement/CompositeBatch";
        public const string LogicalPrinter = "http://www.evritro.com/OutputManagement/LogicalPrinter";
        public const string LogicalPrinterBatch = "http://www.evritro.com/OutputManagement/LogicalPrinterBatch";
        public const string PrintJob = "http://www.evritro.com/OutputManagement/PrintJob";
        public const string PrintJobBatch = "http://www.evritro.com/OutputManagement/PrintJobBatch";
        public const string CompositeBatchPrefix = "cb";
        public const string LogicalPrinterBatchPrefix = "lpb";
        public const string LogicalPrinterPrefix = "lp";
        public const string PrintJobBatchPrefix = "pjb";
        public const string PrintJobPrefix = "pj";
        public const string CompositeAttributeName = "Composite";
        /// <summary>
        /// Two logical-printer schema versions are defined; LogicalPrinterInfo writes version 6.0
        /// in its Version attribute.
        /// </summary>
        public const string LogicalPrinterSchemaVersion60 = "6.0";
        public const string LogicalPrinterSchemaVersion40 = "4.0";
        public const string LogicalPrinterBatchSchemaVersion31 = "3.1";
        public const string PrintJobBatchSchemaVersion31 = "3.1";
        public const string PrintJobSchemaVersion74 = "7.4";
        public const string CompositeBatchElementName = "CompositeBatch";
        public const string LogicalPrinterBatchElementName = "LogicalPrinterBatch";
        public const string LogicalPrinterElementName = "LogicalPrinter";
        public const string PrintJobBatchElementName = "PrintJobBatch";
        public const string PrintJobElementName = "PrintJob";
    }
}
