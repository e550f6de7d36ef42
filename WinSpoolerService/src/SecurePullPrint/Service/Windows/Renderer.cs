using System;
using System.Printing;
using System.Threading;
using ElteLix.SecurePullPrint.Core;
using ElteLix.SecurePullPrint.Service.OsSpecific;
using SecurePullPrint.TemplatePrint;

namespace SecurePullPrint.Service.Windows
{
    /// <summary>
    /// Template printing on Windows: TemplateRenderer's XAML templates printed to a queue through
    /// WPF.
    /// </summary>
    public class Renderer : TemplateRenderer, IRenderer
    {
        public Renderer(string templateOverrideFolder, string branding)
            : base(templateOverrideFolder, branding)
        {
        }

        /// <summary>
        /// WPF printing needs an STA thread; this call waits for it and throws what it threw.
        /// </summary>
        public void PrintToSppQueue(string sppQueueName, TemplatePrintData data, string documentName)
        {
            Logger.Log("[Renderer.PrintToSppQueue] Printing to SPP Queue " + sppQueueName + "...");
            Exception error = null;
            var thread = new Thread(() =>
            {
                try
                {
                    using (var printServer = new LocalPrintServer())
                    using (var queue = printServer.GetPrintQueue(sppQueueName))
                    {
                        this.RenderToQueue(queue, data, documentName);
                    }
                }
                catch (Exception ex)
                {
                    error = ex;
                }
            });
            thread.SetApartmentState(ApartmentState.STA);
            thread.Start();
            thread.Join();

            if (error != null)
            {
                throw new InvalidOperationException("Template print failed: " + error.Message, error);
            }
        }

        /// <summary>
        /// Windows prints templates through the queue driver; there is no raw (PCL) form.
        /// </summary>
        public byte[] RenderToRaw(TemplatePrintData data)
        {
            return null;
        }

        public string GetTemplateName(string template)
        {
            return template?.Split('.')[0] ?? "";
        }
    }
}
