/*
 * Builds XElement documentation trees from objects that implement IXmlDocumentation. Every add
 * helper skips null input and returns the parent, so calls chain. A filter array becomes an
 * Element of type AppliesTo holding a Description and an Elements child. A collector array becomes
 * a bare Elements wrapper.
 */
namespace ElteLix.AssetManagement.AssetDataCollectorProfile
{
    using System.Xml.Linq;
    using System.Collections.Generic;
    using System.Linq;
    using ElteLix.AssetManagement.Interfaces;
    using ElteLix.AssetManagement.Library.ExtensionMethods;
    using System;

    public static class XmlDocumentationExtensions
    {
        public static XElement XmlDocumentation(this IXmlDocumentation xmlDocumentation)
        {
            // Returns null for a null argument instead of throwing, so callers may pass values
            // that can be null.
            return xmlDocumentation != null ? xmlDocumentation.XmlDocumentation : null;
        }
        
        public static XElement XmlDocumentationElement(this string type)
        {
            // For example, "AppliesTo".XmlDocumentationElement() yields an Element node whose type
            // attribute is AppliesTo.
            XElement element = new XElement("Element");
            
            element.SetAttributeValue("type", type);

            return element;
        }

        public static XElement XmlDocumentationAdd(this XElement parent, XElement element)
        {
            // A null element is ignored, leaving the parent unchanged and still returned for
            // chaining.
            if (element != null)
            {
                parent.Add(element);
            }
            
            return parent;
        }
        
        public static XElement XmlDocumentationAdd(this XElement parent, IEnumerable<XElement> elements)
        {
            if (elements != null)
            {
                // Each item goes through the single-element overload, so null entries inside the
                // sequence are skipped too.
                elements.ForEach(
                    element =>
                    {
                        parent.XmlDocumentationAdd(element)
                              ;
                    });            
            }
            return parent;
        }

        public static XElement XmlDocumentationAdd(this XElement parent, IEnumerable<IXmlDocumentation> xmlDocumentators)
        {
            if (xmlDocumentators != null)
            {
                // The query is deferred, so both the Count() check and the later add evaluate it.
                // If no non-null element remains, the parent is returned as it was.
                var elements = (from xmlDocumentor in xmlDocumentators
                                select xmlDocumentor.XmlDocumentation
                               ).Where(
                                    element => element != null);

                if (elements.Count() > 0)
                {
                    return parent.XmlDocumentationAdd(elements);
                }
            }
            return parent;
        }

        public static XElement XmlDocumentationAdd(this IEnumerable<IXmlDocumentation> xmlDocumentators)
        {
            // Always returns a new Elements node, which is empty when the input is null or empty,
            // never null.
            return new XElement("Elements").XmlDocumentationAdd(xmlDocumentators);
        }
        
        public static XElement XmlDocumentation(this ElteLix.AssetManagement.Asset.IAssetDataMatch assetDataMatch)
        {
            // Reuses the null-tolerant overload above after the As conversion.
            return assetDataMatch.As<IXmlDocumentation>().XmlDocumentation();
        }

        public static XElement XmlDocumentation(this AppliesTo appliesTo)
        {
            return appliesTo.As<IXmlDocumentation>().XmlDocumentation();
        }
        
        public static XElement XmlDocumentation(this Filter[] filter)
        {                                             
            // A null or empty array yields "Applies to all assets". Any other array appends "
            // matching at least one filter".
            XElement appliesToElement = "AppliesTo"
                                             .XmlDocumentationElement()
                                             .XmlDocumentationAdd(
                                                new XElement("Description", 
                                                             string.Format("Applies to all assets{0}", 
                                                                           filter == null || filter.Length == 0 ? 
                                                                                string.Empty : 
                                                                                " matching at least one filter")));
                                                                                 
            if (filter != null)
            {    
                // OfType drops nulls and entries that do not implement IXmlDocumentation. An empty
                // but non-null array still appends an empty Elements child.
                appliesToElement.XmlDocumentationAdd(
                    filter.OfType<IXmlDocumentation>().XmlDocumentationAdd());
            }
                                     
            return appliesToElement;
        }

        public static XElement XmlDocumentation(this AssetDataCollector[] assetDataCollectors)
        {
            // A null array gives null, which the parent add overloads ignore. An empty array gives
            // an empty Elements node.
            return assetDataCollectors != null ? 
                    assetDataCollectors.OfType<IXmlDocumentation>().XmlDocumentationAdd() : 
                    null;
        }
        
        public static XElement XmlDocumentation(this ElteLix.AssetManagement.Asset.IAssetDataCollector assetDataCollector)
        {
            // Same pattern as the match and AppliesTo overloads: As conversion, then the
            // null-tolerant lookup.
            return assetDataCollector.As<IXmlDocumentation>().XmlDocumentation();
        }
    }

}
