/*
 * Wraps one spooled print job's information, together with its spool file name and a
 * caller-supplied GUID, and serializes them as a PrintJob element in the PrintJob namespace at
 * schema version 7.4. The constructor only validates and stores its inputs. WriteXml writes the
 * job identity, user, time, size and name fields, then a WindowsPrintInfo block. That block holds
 * the page count, every device-mode setting whose field bit is set, and the attribute info when
 * the job reports it as valid. The caller owns and positions the XmlWriter; this class writes one
 * complete element and closes both elements it opens.
 */
using System;
using System.Globalization;
using System.Xml;
using ElteLix.Library;
using ElteLix.PrintAgent.PrintTracker.Resources;

namespace ElteLix.PrintAgent.PrintTracker
{
    /// <summary>
    /// Print job information.
    /// </summary>
    internal class PrintJobInfo
    {
        // Here for legiblity
        private const int DMCOLLATE_TRUE = 1;
        /// <summary>
        /// This is the dmColor value meaning color; any other value is written as DevModeColor 0.
        /// </summary>
        private const int DMCOLOR_COLOR = 2;
        /// <summary>
        /// A duplex value equal to simplex is written as DevModeDuplex 0; every other value is
        /// written as 1.
        /// </summary>
        private const int DMDUP_SIMPLEX = 1;
        /// <summary>
        /// Only this duplex value makes DevModeTumble 1.
        /// </summary>
        private const int DMDUP_HORIZONTAL = 3;

        #region Fields

        /// <summary>
        /// The GUID is supplied by the caller and is never generated here, so repeated writes of
        /// the same object emit the same JobGuid.
        /// </summary>
        private Guid jobGuid;
        private PrintJobInformation jobInfo;
        private string spoolFileName;

        #endregion Fields

        #region Properties

        /// <summary>
        /// Gets the job guid.
        /// </summary>
        public Guid JobGuid
        {
            get { return this.jobGuid; }
        }

        #endregion Properties

        #region Constructors

        /// <summary>
        /// Create a print job information object.
        /// </summary>
        /// <param name="jobInfo">Printer job information.</param>
        /// <param name="spoolFileName">Spool file name.</param>
        /// <param name="jobGuid">Job GUID.</param>
        public PrintJobInfo(PrintJobInformation jobInfo, string spoolFileName, Guid jobGuid)
        {
            if (null == jobInfo)
                throw new ArgumentNullException("jobInfo");
            // An empty name is rejected as well as null, because JobFileName is always written
            // from this value.
            if (string.IsNullOrEmpty(spoolFileName))
                throw new ArgumentException(string.Format(CultureInfo.CurrentCulture, SR.ArgumentMustNotBeEmpty, "spoolFileName"), "spoolFileName");

            this.jobInfo = jobInfo;
            this.jobGuid = jobGuid;
            this.spoolFileName = spoolFileName;
        }

        #endregion Constructors

        #region Methods

        /// <summary>
        /// Write information to the Xml writer object for this job.
        /// </summary>
        /// <param name="xmlWriter">
        /// XML Writer stream to write to.
        /// </param>
        public void WriteXml(XmlWriter xmlWriter)
        {
            if (null == xmlWriter)
                throw new ArgumentNullException("xmlWriter");

            // Root Element
            //       <PrintJob version="7.4">

            //         <JobGuid>Guid</JobGuid>
            //         <UserName>user</UserName>
            //         <UserDomainName>domain</UserDomainName>
            //         <JobTimeLocal>(Xml date)</JobTimeLocal>
            //         <JobTimeUtc>(Xml date)</JobTimeUtc>
            //         <JobSize>(Xml int, KB)</JobSize>
            //         <JobName>name</JobName>
            //         <JobFileName>file</JobFileName>
            //         <JobDataType>data type</JobDataType>
            //         <MachineName>name</MachineName>

            //         <WindowsPrintInfo>

            //             <JobInfoPages>(Xml int)<JobInfoPages>

            //Everything returned in JobInfoDevMode minus DevMode wrapping and leading "DM"
            //             <DevModeFields>Xml uint</DevModeFields>
            //             <DevModeCopies>(Xml int)</DevModeCopies>
            //             <DevModeOrientation>(Xml byte)</DevModeOrientation>
            //             <DevModePaperSize>(Xml byte)</DevModePaperSize>
            //             <DevModeScale>(Xml byte)</DevModeScale>
            //             <DevModeDefaultSource>(Xml int)</DevModeDefaultSource>
            //             <DevModePrintQuality>(Xml int)</DevModePrintQuality>
            //             <DevModeColor>(boolean)</DevModeColor>
            //             <DevModeDuplex>(boolean)</DevModeDuplex>
            //             <DevModeTumble>(boolean)</DevModeTumble>
            //             <DevModeXResolution>(Xml int)</DevModeXResolution>
            //             <DevModeYResolution>(Xml int)</DevModeYResolution>
            //             <DevModeTtOption>(Xml borde)</DevModeTtOption>
            //             <DevModeCollate>(boolean)</DevModeCollate>
            //             <DevModeFormName>name</DevModeFormName>
            //             <DevModeMediaType>Xml uint</DevModeMediaType>

            //             <!--Everything not in JobInfoDevMode-->
            //             <AttributeInfoPagesPerSide></AttributeInfoPagesPerSide>
            //             <AttributeInfoPageOrderFlags></AttributeInfoPageOrderFlags>
            //         </WindowsPrintInfo>
            //       </PrintJob>

            xmlWriter.WriteStartElement(NamespaceConstants.PrintJobElementName, NamespaceConstants.PrintJob);
            xmlWriter.WriteAttributeString("Version", NamespaceConstants.PrintJobSchemaVersion74);

            // Guid.ToString() uses the default format: 32 hex digits separated by hyphens.
            xmlWriter.WriteElementString("JobGuid",         this.jobGuid.ToString());
            xmlWriter.WriteElementString("UserName",        this.jobInfo.UserName);
            xmlWriter.WriteElementString("UserDomainName",  this.jobInfo.UserDomainName);
            // The same SubmittedUtc value is written twice, once in Local serialization mode here
            // and once in Utc mode on the next line.
            xmlWriter.WriteElementString("JobTimeLocal",    XmlConvert.ToString(this.jobInfo.SubmittedUtc, XmlDateTimeSerializationMode.Local));
            xmlWriter.WriteElementString("JobTimeUtc",      XmlConvert.ToString(this.jobInfo.SubmittedUtc, XmlDateTimeSerializationMode.Utc));
            // Adding 1023 before the integer division rounds up to whole kilobytes. For example, 0
            // bytes gives 0, 1 byte gives (1+1023)/1024 = 1, 1024 gives 1, and 1025 gives 2.
            xmlWriter.WriteElementString("JobSize",         XmlConvert.ToString((this.jobInfo.Size + 1023) / 1024)); // size is in KB
            xmlWriter.WriteElementString("JobName",         this.jobInfo.DocumentName);
            xmlWriter.WriteElementString("JobFileName",     this.spoolFileName);
            xmlWriter.WriteElementString("JobDataType",     this.jobInfo.DataType);
            xmlWriter.WriteElementString("MachineName",     Environment.MachineName.ToUpperInvariant());

            // WindowsPrintInfo is written without a namespace argument, so it and its children
            // take the PrintJob default namespace. The JobInfoPages value prefers PagesPrinted
            // when it is positive or when TotalPages is 0, and otherwise uses TotalPages. For
            // example, printed 0 and total 5 gives 5, printed 3 gives 3, and both 0 gives 0.
            xmlWriter.WriteStartElement("WindowsPrintInfo");
            // documentation says pages printed should be 0 unless specifically requested.
            // So we'll use total pages unless pages printed is > 0 or if no total pages reported.
            xmlWriter.WriteElementString("JobInfoPages", XmlConvert.ToString((jobInfo.PagesPrinted > 0 || jobInfo.TotalPages == 0) ? jobInfo.PagesPrinted : jobInfo.TotalPages));

            DevMode dm = this.jobInfo.DevMode;
            // When no DevMode fields are set, only DevModeFields with the value "0" is written and
            // every other DevMode element is omitted.
            if (DevModeFields.None == dm.Fields)
            {
                xmlWriter.WriteElementString("DevModeFields", "0");
            }
            else
            {
                DevModeFields fields = dm.Fields;
                // The flag mask is written as its integer value, and each element below appears
                // only when its bit is set. Readers must therefore treat each DevMode element as
                // optional and check this mask.
                xmlWriter.WriteElementString("DevModeFields", XmlConvert.ToString((int)fields));

                if (DevModeFields.Orientation == (fields & DevModeFields.Orientation))
                {
                    xmlWriter.WriteElementString("DevModeOrientation", XmlConvert.ToString(dm.Orientation));
                }

                if (DevModeFields.PaperSize == (fields & DevModeFields.PaperSize))
                {
                    xmlWriter.WriteElementString("DevModePaperSize", XmlConvert.ToString(dm.PaperSize));
                }

                if (DevModeFields.PaperLength == (fields & DevModeFields.PaperLength))
                {
                    xmlWriter.WriteElementString("DevModePaperLength", XmlConvert.ToString(dm.PaperLength));
                }

                if (DevModeFields.PaperWidth == (fields & DevModeFields.PaperWidth))
                {
                    xmlWriter.WriteElementString("DevModePaperWidth", XmlConvert.ToString(dm.PaperWidth));
                }

                if (DevModeFields.Scale == (fields & DevModeFields.Scale))
                {
                    xmlWriter.WriteElementString("DevModeScale", XmlConvert.ToString(dm.Scale));
                }

                if (DevModeFields.Copies == (fields & DevModeFields.Copies))
                {
                    xmlWriter.WriteElementString("DevModeCopies", XmlConvert.ToString(dm.Copies));
                }

                if (DevModeFields.DefaultSource == (fields & DevModeFields.DefaultSource))
                {
                    xmlWriter.WriteElementString("DevModeDefaultSource", XmlConvert.ToString(dm.DefaultSource));
                }

                if (DevModeFields.PrintQuality == (fields & DevModeFields.PrintQuality))
                {
                    // Non-positive quality values are clamped to 0. For example, -4 becomes 0 and
                    // 600 stays 600.
                    xmlWriter.WriteElementString("DevModePrintQuality", XmlConvert.ToString((dm.PrintQuality > 0) ? dm.PrintQuality : (short)0));
                }

                if (DevModeFields.Color == (fields & DevModeFields.Color))
                {
                    // A Color value of 2 gives 1, while 1 or any other value gives 0.
                    xmlWriter.WriteElementString("DevModeColor", XmlConvert.ToString((DMCOLOR_COLOR == dm.Color) ? 1 : 0));
                }

                if (DevModeFields.Duplex == (fields & DevModeFields.Duplex))
                {
                    // For example, Duplex 1 writes Duplex 0 and Tumble 0, Duplex 2 writes Duplex 1
                    // and Tumble 0, and Duplex 3 writes Duplex 1 and Tumble 1.
                    xmlWriter.WriteElementString("DevModeDuplex", XmlConvert.ToString((DMDUP_SIMPLEX == dm.Duplex) ? 0 : 1));
                    xmlWriter.WriteElementString("DevModeTumble", XmlConvert.ToString((dm.Duplex == DMDUP_HORIZONTAL) ? 1 : 0));
                }

                // DMRESOLUTION_XX flags: http://msdn.microsoft.com/en-us/library/ms535656(v=vs.85).aspx
                // XResolution and PrintQuality use the same field.
                if (DevModeFields.PrintQuality == (fields & DevModeFields.PrintQuality))
                {
                    // XResolution is read from PrintQuality under the same bit, so it appears
                    // exactly when DevModePrintQuality does. Although this test is >= 0 rather
                    // than > 0, both elements end up with identical values, because 0 maps to 0
                    // either way.
                    xmlWriter.WriteElementString("DevModeXResolution", XmlConvert.ToString((dm.PrintQuality >= 0) ? dm.PrintQuality : (short)0));
                }

                if (DevModeFields.YResolution == (fields & DevModeFields.YResolution))
                {
                    // Unlike XResolution, YResolution has its own field bit and is written
                    // unchanged.
                    xmlWriter.WriteElementString("DevModeYResolution", XmlConvert.ToString(dm.YResolution));
                }

                if (DevModeFields.TrueTypeOption == (fields & DevModeFields.TrueTypeOption))
                {
                    xmlWriter.WriteElementString("DevModeTtOption", XmlConvert.ToString(dm.TrueTypeOption));
                }

                if (DevModeFields.Collate == (fields & DevModeFields.Collate))
                {
                    // A Collate value of 1 gives 1, and any other value gives 0.
                    xmlWriter.WriteElementString("DevModeCollate", XmlConvert.ToString((DMCOLLATE_TRUE == dm.Collate) ? 1 : 0));
                }

                if (DevModeFields.FormName == (fields & DevModeFields.FormName))
                {
                    // The form name is written as a raw string, with no conversion or null
                    // replacement.
                    xmlWriter.WriteElementString("DevModeFormName", dm.FormName);
                }

                if (DevModeFields.MediaType == (fields & DevModeFields.MediaType))
                {
                    xmlWriter.WriteElementString("DevModeMediaType", XmlConvert.ToString(dm.MediaType));
                }
            }

            // When the job does not report valid attribute info, both attribute elements are
            // omitted rather than written empty.
            if (this.jobInfo.AttributeInfoIsValid)
            {
                xmlWriter.WriteElementString("AttributeInfoPagesPerSide", XmlConvert.ToString(this.jobInfo.AttributeInfoPagesPerSide));
                xmlWriter.WriteElementString("AttributeInfoPageOrderFlags", XmlConvert.ToString(this.jobInfo.AttributeInfoPageOrderFlags));
            }

            // WindowsPrintInfo must be closed before PrintJob because it is nested inside it.
            // Together these two calls balance the two start calls above.
            xmlWriter.WriteEndElement(); // WindowsPrintInfo
            xmlWriter.WriteEndElement(); // PrintJob
        }

        #endregion Methods
    }
}
