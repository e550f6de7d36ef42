/*
 * Shows a readable explanation of one FieldMapping as HTML in an embedded WebBrowser.
 * SetSelectedField builds the body from the mapping's extract fields, its character replacements
 * and its whole-value replacements. It then replaces the whole document with a cached head, the
 * new body and a fixed tail. All mapping text is escaped before it is inserted. The tip icon from
 * the image list is encoded once as a base64 PNG and embedded as a data URI, so the page
 * references no external files.
 */
using System.Drawing;
using System.Drawing.Imaging;
using System.IO;
using System.Security;
using System.Text;
using System.Windows.Forms;
using WeifenLuo.WinFormsUI.Docking;

namespace ElteLix.PrintAgent.DirectoryServiceAssistant
{

    public partial class MappingGuidControl : DockContent
    {
        /// <summary>
        /// Base64 PNG cache of the tip icon. It is null until first needed.
        /// </summary>
        private string LightBulbImage;

        /// <summary>
        /// The FFFFFF literal in the body rule is a placeholder that HeadHtml replaces with the
        /// system control color. It is the only occurrence of that text in the template.
        /// </summary>
        private const string headTemplate = @"
            <html xmlns=""http://www.w3.org/1999/xhtml"">
            <head>
                <title>Mapping</title>
                <style type=""text/css"">
                body
                {
                    background-color:#FFFFFF;
                }
                div.field
                {
                    color:CornflowerBlue;
                    display:inline;
                }
                </style>
            </head>
            <body>";

        private string headHtml;

        private const string tailTemplate = @"
            </body>
            </html>";

        public MappingGuidControl()
        {
            InitializeComponent();

        }

        /// <summary>
        /// The mapping is dereferenced directly, so it must be non-null. Each call rebuilds and
        /// reloads the whole page.
        /// </summary>
        public void SetSelectedField(Models.FieldMapping mapping)
        {
            BodyHtml = BuildBodyHtml(mapping);
            UpdateBrowserDocument();
        }

        private string BuildBodyHtml(Models.FieldMapping mapping)
        {
            var html = new StringBuilder();

            // SecurityElement.Escape turns <, >, &, " and ' into entities, so field names and
            // values cannot break the markup.
            html.AppendFormat("<h4>Mapping details for user's {0}</h4>", SecurityElement.Escape(mapping.FieldName));
            // There are three wordings: no extract fields, a single location, or several locations
            // where the first non-empty value wins.
            if (mapping.ExtractFields.Count > 0)
            {
                if (mapping.ExtractFields.Count == 1)
                {
                    html.AppendFormat(
                        "<hr />The {0} field will be extracted from the Directory Entry location:",
                        SecurityElement.Escape(mapping.FieldName));
                }
                else
                {
                    html.AppendFormat(
                        "<hr />The {0} field will be chosen from the first non-empty value discovered in the following Directory Entry locations:",
                        SecurityElement.Escape(mapping.FieldName));
                }

                html.Append("<ul>");
                foreach (var extractField in mapping.ExtractFields)
                {
                    // Each location shows the field name in the styled div.field, followed by the
                    // extract field's own regex explanation.
                    html.AppendFormat("<li><div class=\"field\">{0} </div> {1}</li>", SecurityElement.Escape(extractField.Name), SecurityElement.Escape(extractField.GetRegexExplanation()));
                }
                html.Append("</ul>");
            }
            else
            {
                html.AppendFormat("The {0} field is will not be populated", SecurityElement.Escape(mapping.FieldName));
            }
            if (mapping.ReplaceCharacters.Count > 0)
            {
                html.Append("<hr />Replace the following characters:");
                html.Append("<ul>");
                foreach (var replaceCharacter in mapping.ReplaceCharacters)
                {
                    html.AppendFormat("<li>Replace '{0}' with '{1}'</li>", SecurityElement.Escape(replaceCharacter.Name), SecurityElement.Escape(replaceCharacter.Value));
                }
                html.Append("</ul>");
            }
            if (mapping.ReplaceValues.Count > 0)
            {
                html.Append("<hr />Replace the whole string:");
                html.Append("<ul>");
                foreach (var replaceValue in mapping.ReplaceValues)
                {
                    html.AppendFormat("<li>Replace '{0}' with '{1}'</li>", SecurityElement.Escape(replaceValue.Name), SecurityElement.Escape(replaceValue.Value));
                }
                html.Append("</ul>");
            }
            html.Append("<br /><br />");
            

            // Both tips embed the same cached base64 string, so the image is encoded at most once
            // per control.
            html.Append("<img alt=\"tip\" src=\"data:image/png;base64, " + ReadLightBulbImageInBase64() + "\"/>");

            html.Append("Additional fields can be added by dragging them from the 'Directory Entry' table and dropping into the required location in the 'Mapping of User Fields' table.");
            html.Append("<br /><br />");

            html.Append("<img alt=\"tip\" src=\"data:image/png;base64, " + ReadLightBulbImageInBase64() + "\"/>");

            html.Append("The 'Advanced Field Mapping' screen can also be used to provide finer control over how the Directory Entry fields are chosen.");
            return html.ToString();
        }

        private string ReadLightBulbImageInBase64()
        {
            if (LightBulbImage == null)
            {
                using (var ms = new MemoryStream())
                {
                    // Index 0 is the single image added to the list at design time. It is saved as
                    // PNG to match the data URI's image/png type.
                    imageList.Images[0].Save(ms, ImageFormat.Png);
                    LightBulbImage = System.Convert.ToBase64String(ms.ToArray());
                }
            }
            
            return LightBulbImage;
        }
        
        private void UpdateBrowserDocument()
        {
            // Setting DocumentText replaces the browser's whole document, so no earlier content
            // survives.
            webBrowser1.DocumentText = HeadHtml + BodyHtml + TailHtml;
        }

        private string HeadHtml
        {
            get
            {
                if (headHtml == null)
                {
                    var systemControlColor = SystemColors.Control;
                    // Formats each channel as two hex digits. Example: R=240, G=240, B=240 gives
                    // "F0F0F0", producing background-color:#F0F0F0.
                    string backgroundColorString = string.Format("{0:X2}{1:X2}{2:X2}", systemControlColor.R, systemControlColor.G, systemControlColor.B);
                    // Computed on first use and reused for every later page.
                    headHtml = headTemplate.Replace("FFFFFF", backgroundColorString);
                }
                return headHtml;
            }
        }

        /// <summary>
        /// Holds the body from the last SetSelectedField call, which UpdateBrowserDocument places
        /// between head and tail.
        /// </summary>
        private string BodyHtml { get; set; }

        private string TailHtml
        {
            get
            {
                return tailTemplate;
            }
        }

    }
}
