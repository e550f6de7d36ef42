/*
 * Connects Caliburn.Micro to a MEF container. The constructor's Initialize call runs Configure,
 * which builds a catalog from the assemblies Caliburn knows, creates the container and exports a
 * window manager, an event aggregator, the container and the catalog. The overridden lookup
 * methods then resolve views, view models and services by MEF contract name. At startup the IShell
 * root view is displayed.
 */
using Caliburn.Micro;
using ElteLix.ManagedPrintServices.Client.Agent.Configuration.Contracts;
using System;
using System.Collections.Generic;
using System.ComponentModel.Composition;
using System.ComponentModel.Composition.Hosting;
using System.ComponentModel.Composition.Primitives;
using System.Globalization;
using System.Linq;
using System.Windows;
using ElteLix.ManagedPrintServices.Client.Agent.Configuration.Resources;

namespace ElteLix.ManagedPrintServices.Client.Agent.Configuration
{
    internal sealed class MEFBootstrapper : BootstrapperBase, IDisposable
    {
        public MEFBootstrapper()
        {
            Initialize();
        }

        CompositionContainer container;
        AggregateCatalog catalog;

        protected override void Configure()
        {
            catalog = new AggregateCatalog(
                AssemblySource.Instance.Select(x => new AssemblyCatalog(x)).OfType<ComposablePartCatalog>());

            container = new CompositionContainer(catalog);

            var batch = new CompositionBatch();
            batch.AddExportedValue<IWindowManager>(new WindowManager());
            batch.AddExportedValue<IEventAggregator>(new EventAggregator());
            batch.AddExportedValue(container);
            batch.AddExportedValue(catalog);

            container.Compose(batch);
        }

        protected override object GetInstance(Type serviceType, string key)
        {
            // A non-empty key is used directly as the contract name; otherwise the contract name
            // is derived from the type. The first matching export is returned, and an exception is
            // thrown when there are none.
            string contract = string.IsNullOrEmpty(key) ? AttributedModelServices.GetContractName(serviceType) : key;
            var exports = container.GetExportedValues<object>(contract);

            if (exports.ToList().Count > 0)
                return exports.First();

            throw new Exception("Could not locate any instances of contract " + contract + ".");
        }

        protected override IEnumerable<object> GetAllInstances(Type serviceType)
        {
            return container.GetExportedValues<object>(AttributedModelServices.GetContractName(serviceType));
        }

        protected override void BuildUp(object instance)
        {
            // Fills the imports of an object created elsewhere without adding that object to the
            // container.
            container.SatisfyImportsOnce(instance);
        }

        protected override void OnStartup(object sender, StartupEventArgs e)
        {
            base.OnStartup(sender, e);
            DisplayRootViewFor<IShell>();
            Strings.Culture = CultureInfo.CurrentCulture;
        }

        /// <summary>
        /// Disposes the container before the catalog it reads from. Setting the fields to null
        /// makes a second Dispose do nothing.
        /// </summary>
        public void Dispose()
        {
            if (container != null)
            {
                container.Dispose();
                container = null;
            }

            if (catalog != null)
            {
                catalog.Dispose();
                catalog = null;
            }
        }
    }
}
