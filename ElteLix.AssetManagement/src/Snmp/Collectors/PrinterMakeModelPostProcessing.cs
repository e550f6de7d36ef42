/*
 * Tidies an asset's make and model strings and returns them in a new AssetData. Each value is read
 * from this instruction's data first, with the data collected so far as the fallback. When both
 * values are known, HP model names get case fixes and any leading repeats of the make are stripped
 * from the model. The make is then upper-cased, both values are trimmed, and a debug event is
 * published when profile debugging is on.
 */
using System;
using System.Linq;
using System.Collections.Generic;
using System.Xml.Linq;

using ElteLix.AssetManagement.Asset;
using ElteLix.AssetManagement.AssetDataCollectorProfile;
using ElteLix.AssetManagement.Configuration;
using ElteLix.AssetManagement.Interfaces;

using ElteLix.AssetManagement.Library.ExtensionMethods;

namespace ElteLix.AssetManagement.Snmp.Collectors
{
    internal sealed class PrinterMakeModelPostProcessing : IAssetDataProcessor, IXmlDocumentation
    {
        #region Public Methods

        public IMutableAssetData Process(IAsset asset, IAssetData assetData, IAssetData assetDataCollectedSoFar)
        {
            IMutableAssetData data = new ElteLix.AssetManagement.Asset.AssetData();

            // The lambda reads the same key from the data collected so far, which serves as the
            // fallback when this instruction supplies no make; the next line does the same for the
            // model.
            string make = assetData.GetValueOrDefault<string>("Asset.Make").IfNull(() => { return assetDataCollectedSoFar.GetValueOrDefault<string>("Asset.Make"); });
            string model = assetData.GetValueOrDefault<string>("Asset.Model").IfNull(() => { return assetDataCollectedSoFar.GetValueOrDefault<string>("Asset.Model"); });

            if ((make != null) && (model != null))
            {

                // Replace is case-sensitive, so only lowercase "mfp" and "color" change; for
                // example, "LaserJet mfp color" becomes "LaserJet MFP Color".
                if (String.Compare(make, "HP", StringComparison.OrdinalIgnoreCase) == 0)
                {
                    // fixup some HP model names
                    model = model.Replace("mfp", "MFP").Replace("color", "Color");
                }

                // remove any make occurrences from the model
                while (model.StartsWith(make + " ", StringComparison.OrdinalIgnoreCase))
                {
                    // The loop strips repeated prefixes, ignoring case: with make "HP", the model
                    // "hp HP LaserJet 4000" loses "hp " and then "HP ", leaving "LaserJet 4000".
                    // The untrimmed make is used here, because trimming happens only afterwards.
                    model = model.Substring(make.Length + 1);
                }
            }


            // Make and model are written independently, so either one can be output on its own,
            // without the tidy-ups above, when the other is null.
            if (make != null)
            {
                data["Asset.Make"] = make.ToUpperInvariant().Trim();
            }

            if (model != null)
            {
                data["Asset.Model"] = model.Trim();
            }

            if (SnmpAssetDataCollectorSettings.IsProfileDebugging)
            {
                // The event carries the instance hash code, the same value as the Key element in
                // XmlDocumentation, so a debug event can be matched to its documented instruction.
                SnmpAssetDataOIDSubscriber.PublishEvent("InstructionProcessed", new AssetCollectDebugEventArgs("PrinterMakeModelPostProcessing", this.GetHashCode().ToString()));
            }
            return data;
        }
        #endregion

        #region XML Documentation
        public XElement XmlDocumentation
        {
            get
            {
                return XmlDocumentationExtensions.XmlDocumentationAdd(
                               XmlDocumentationExtensions.XmlDocumentationAdd(
                                   XmlDocumentationExtensions.XmlDocumentationElement("PrinterMakeModelProcessing"),
                                   new XElement("Key", this.GetHashCode().ToString())),
                               new XElement("Description", String.Format("Performs Make/Model string tidy ups.")));
            }
        }


        #endregion
    }

}
