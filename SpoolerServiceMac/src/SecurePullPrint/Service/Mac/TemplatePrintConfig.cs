/*
 * Shape of the JSON that Renderer.PrintToSppQueue writes to a temp file for SetupGuide; Newtonsoft
 * serializes each public field under its own name.
 */
using Newtonsoft.Json;
using ElteLix.PrintAgent;
using ElteLix.SecurePullPrint.Core;
using System.Collections.Generic;

namespace SecurePullPrint.Service.Mac
{
    class TemplatePrintConfig
    {
        public string Template;

        public string Printer;

        public string JobName;

        public Dictionary<string, string> Texts;

        public string PaperSize;
    }
}
