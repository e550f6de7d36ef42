using System;
using System.IO;
using System.ServiceModel;

namespace ElteLix.SecureRelease.Contracts
{
    /// <summary>
    /// The request type for installing a release plugin.
    /// </summary>
    [Serializable]
    [MessageContract(WrapperNamespace = ConfigurationData.DataContractNamespace)]
    public class InstallPluginRequest : BasePropertyStorageMessageContract
    {
        /// <summary>
        /// <para>Initializes a new instance of <see cref="InstallPluginRequest"/>.</para>
        /// </summary>
        public InstallPluginRequest()
            : this(null)
        {
        }

        /// <summary>
        /// <para>Initializes a new instance of <see cref="InstallPluginRequest"/>.</para>
        /// </summary>
        /// <param name="pluginInformation">The plugin information.</param>
        public InstallPluginRequest(PluginInformation pluginInformation) 
        {
            PluginInformation = pluginInformation;
            // Path extraction is off unless the caller sets this flag.
            ExtractPath = false;
        }

        /// <summary>
        /// Disposes managed and unmanaged resources.
        /// </summary>
        /// <param name="disposing">Whether or not we are managed code.</param>
        protected override void Dispose(bool disposing)
        {
            // The request owns the PluginFiles stream and disposes it only on an explicit Dispose,
            // not from a finalizer.
            if (disposing && PluginFiles != null)
            {
                PluginFiles.Dispose(); 
                // Clearing the field makes a second Dispose call skip the stream.
                PluginFiles = null;
            }

            // The base class is disposed after this class has released its own stream.
            base.Dispose(disposing);
        }

        /// <summary>
        /// Gets and sets the plugin information.
        /// </summary>
        [MessageHeader(MustUnderstand = true)]
        public PluginInformation PluginInformation { get; set; }
        
        /// <summary>
        /// Gets and sets the plugin files.
        /// </summary>
        [MessageBodyMember]
        public Stream PluginFiles { get; set; }

        /// <summary>
        /// Gets or sets the extract path flag.
        /// </summary>
        [MessageHeader(MustUnderstand = false)]
        public bool ExtractPath { get; set; }
    }
}
