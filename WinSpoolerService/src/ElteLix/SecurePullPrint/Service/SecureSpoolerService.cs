using System.ServiceProcess;
using ElteLix.SecurePullPrint.Core;

namespace ElteLix.SecurePullPrint.Service
{
    public class SecureSpoolerService : ServiceBase
    {
        private readonly NamedPipeChannel namedPipeChannel;
        private System.ComponentModel.IContainer components;
        private readonly SecurePrintService securePrintService = new SecurePrintService();

        public SecureSpoolerService()
        {
            InitializeComponent();

            // Start the named-pipe server listener and process client request at this address.
            namedPipeChannel = new NamedPipeChannel(securePrintService);

            // Needed, or OnSessionChange is never called.
            CanHandleSessionChangeEvent = true;
        }

        /// <summary>
        /// Public so the service can also be started outside the SCM. The core service starts
        /// before the pipe, so handlers have their dependencies ready.
        /// </summary>
        public void Start()
        {
            securePrintService.Start();
            namedPipeChannel.Start();
        }

        /// <summary>
        /// Only logons are forwarded. Logoffs, locks and other session changes are ignored here.
        /// </summary>
        protected override void OnSessionChange(SessionChangeDescription changeDescription)
        {
            base.OnSessionChange(changeDescription);

            if (changeDescription.Reason == SessionChangeReason.SessionLogon)
            {
                securePrintService.OnSessionLogon(changeDescription.SessionId);
            }
        }

        protected override void OnStart(string[] args)
        {
            Start();
        }

        protected override void OnStop()
        {
            securePrintService.Stop();
            namedPipeChannel.Stop();
        }

        /// <summary> 
        /// Clean up any resources being used.
        /// </summary>
        /// <param name="disposing">true if managed resources should be disposed; otherwise, false.</param>
        protected override void Dispose(bool disposing)
        {
            if (disposing && (components != null))
            {
                components.Dispose();
            }
            base.Dispose(disposing);
        }

        #region Component Designer generated code

        /// <summary> 
        /// Required method for Designer support - do not modify 
        /// the contents of this method with the code editor.
        /// </summary>
        private void InitializeComponent()
        {
            components = new System.ComponentModel.Container();
            this.ServiceName = "Secure Spooler Service";
        }

        #endregion
    }
}
