/*
 * Sets where the GarnoDor app data folder is looked up, then either answers a session-ticket
 * request and exits, or builds the platform objects, registers them with ServiceLocator and routes
 * library logging into Logger. After that, exactly one action runs, chosen from the arguments:
 * install or uninstall the service, create or remove queues, run in a console, or hand the service
 * to the service control manager.
 */
using System;
using System.Diagnostics;
using System.IO;
using System.Linq;
using System.Runtime.ExceptionServices;
using System.ServiceProcess;
using System.Security;
using ElteLix.SecurePullPrint.Core;
using ElteLix.SecurePullPrint.Service;
using BrandingHelper = ElteLix.PrintAgent.BrandingHelper;

namespace SecurePullPrint.Service.Windows
{
    public class Program
    {
        public static SecureSpoolerService SecureSpoolerService { get; set; }

        private static void Main(string[] args)
        {
            // overriding the location of the GarnoDorAppData folder so that its always looked for in the expected place
            CoreConfiguration.InjectGarnoDorAppDataFolderLocator(RegistryAppDataFolderLocator.GarnoDorAppDataFolderLocator);

            // get the session ticket
            if (args.Any(x => x.ToLower() == "/getsessionticket"))
            {
                // This runs before any other object or logging is set up, and the handler's return
                // value becomes the process exit code.
                Environment.ExitCode = NamedPipeChannel.HandleSessionTicketRequest(args);
                return;
            }

            Registry registry = new Registry();
            Services services = new Services();
            Users users = new Users();
            Printers printers = new Printers();
            // Templates are read from a PrintTemplates folder under the spooler app data folder,
            // and the callback saves the variant each time the renderer changes it.
            Renderer renderer = new Renderer(Path.Combine(registry.SpoolerServiceAppDataFolder, "PrintTemplates"), BrandingHelper.ProductBrand)
            {
                OnTemplateVariantChanged = (v) => ServiceConfigurationHelper.WriteTemplateVariant(v),
            };
            UserScopeStorage userScopeStorage = new UserScopeStorage();

            // The callback covers only later changes, so the current variant is written once here
            // at startup.
            ServiceConfigurationHelper.WriteTemplateVariant(renderer.TemplateVariant);

            // Later code reaches these objects through ServiceLocator, for example
            // ServiceLocator.Services and ServiceLocator.Printers below.
            ServiceLocator.Register(registry, services, users, printers, renderer, userScopeStorage);

            Logger.InitializeDefaultLogging("SecurePrintService", Settings.LogsFolder);
            // The three actions forward the library's log calls into this process's Logger, so
            // they land in the same logs folder.
            Electron.Library.Windows.Logger.LogAction = (format, arguments) => Logger.Log(format, arguments);
            Electron.Library.Windows.Logger.LogErrorAction = (format, arguments) => Logger.LogError(format, arguments);
            Electron.Library.Windows.Logger.LogExceptionAction = (exception, format, arguments) => Logger.LogError(exception, format, arguments);

            SecureSpoolerService = new SecureSpoolerService();

            // Switches are matched exactly and case-insensitively, in this order, and only the
            // first match runs, so "/install /uninstall" only installs.
            if (args.Any(x => x.ToLower() == "/install"))
            {
                ServiceLocator.Services.InstallService();
            }
            else if (args.Any(x => x.ToLower() == "/installqueue"))
            {
                ServiceLocator.Printers.CreateQueue();
            }
            else if (args.Any(x => x.ToLower() == "/removequeues"))
            {
                ServiceLocator.Printers.RemoveQueues();
            }
            else if (args.Any(x => x.ToLower() == "/uninstall"))
            {
                ServiceLocator.Services.UninstallService();
            }
            else if (Debugger.IsAttached || args.Any(x => x.StartsWith("/d")))
            {
                // Console mode applies when a debugger is attached or any argument starts with
                // "/d"; that prefix check is case-sensitive. The service starts, waits for Enter,
                // then stops.
                SecureSpoolerService.Start();
                Console.WriteLine("Press [enter] key to exit...");
                Console.ReadLine();
                SecureSpoolerService.Stop();
            }
            else
            {
                // This blocks until the service control manager stops the service.
                ServiceBase.Run(SecureSpoolerService);
            }
        }
    }
}
