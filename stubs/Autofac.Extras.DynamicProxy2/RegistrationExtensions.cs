// Stand-in for Autofac.Extras.DynamicProxy2 (not served on NuGet): Castle DynamicProxy interceptors for Autofac registrations.
using System;
using System.Collections.Generic;
using System.Linq;
using Autofac.Builder;
using Autofac.Core;
using Autofac.Features.Scanning;
using Castle.DynamicProxy;

namespace Autofac.Extras.DynamicProxy2
{
    /// <summary>
    /// InterceptedBy names the interceptor services of a registration (kept in its metadata);
    /// EnableInterfaceInterceptors / EnableClassInterceptors make the resolved component a proxy
    /// that runs them.
    /// </summary>
    public static class RegistrationExtensions
    {
        public const string InterceptorsPropertyName = "Autofac.Extras.DynamicProxy2.RegistrationExtensions.InterceptorsPropertyName";

        private static readonly ProxyGenerator generator = new ProxyGenerator();

        public static IRegistrationBuilder<TLimit, TActivatorData, TStyle> InterceptedBy<TLimit, TActivatorData, TStyle>(
            this IRegistrationBuilder<TLimit, TActivatorData, TStyle> builder, params Type[] interceptorServiceTypes)
        {
            object existing;
            var services = builder.RegistrationData.Metadata.TryGetValue(InterceptorsPropertyName, out existing)
                ? (IEnumerable<Service>)existing
                : Enumerable.Empty<Service>();
            builder.RegistrationData.Metadata[InterceptorsPropertyName] =
                services.Concat(interceptorServiceTypes.Select(t => (Service)new TypedService(t))).ToArray();
            return builder;
        }

        public static IRegistrationBuilder<TLimit, TActivatorData, TStyle> EnableInterfaceInterceptors<TLimit, TActivatorData, TStyle>(
            this IRegistrationBuilder<TLimit, TActivatorData, TStyle> registration)
        {
            // The untyped handler list: the proxy implements the services, not the component type.
            registration.RegistrationData.ActivatingHandlers.Add((sender, e) =>
            {
                var interceptors = ResolveInterceptors(e.Component, e.Context);
                var interfaces = e.Component.Services.OfType<IServiceWithType>().Select(s => s.ServiceType)
                    .Where(t => t.IsInterface).Distinct().ToArray();
                if (interceptors.Length == 0 || interfaces.Length == 0)
                {
                    return;
                }
                e.ReplaceInstance(generator.CreateInterfaceProxyWithTarget(interfaces[0], interfaces.Skip(1).ToArray(), e.Instance, interceptors));
            });
            return registration;
        }

        public static IRegistrationBuilder<TLimit, TActivatorData, TStyle> EnableClassInterceptors<TLimit, TActivatorData, TStyle>(
            this IRegistrationBuilder<TLimit, TActivatorData, TStyle> registration)
            where TActivatorData : ConcreteReflectionActivatorData
        {
            // The component is built as a class proxy, whose constructors take the interceptors first.
            registration.ActivatorData.ImplementationType = generator.ProxyBuilder.CreateClassProxyType(
                registration.ActivatorData.ImplementationType, new Type[0], ProxyGenerationOptions.Default);
            registration.OnPreparing(e =>
            {
                e.Parameters = new Parameter[] { new PositionalParameter(0, ResolveInterceptors(e.Component, e.Context)) }.Concat(e.Parameters);
            });
            return registration;
        }

        public static IRegistrationBuilder<TLimit, ScanningActivatorData, TStyle> EnableClassInterceptors<TLimit, TStyle>(
            this IRegistrationBuilder<TLimit, ScanningActivatorData, TStyle> registration)
        {
            registration.ActivatorData.ConfigurationActions.Add((t, rb) => rb.EnableClassInterceptors());
            return registration;
        }

        /// <summary>
        /// Interceptors come only from the registration's metadata here, so a component type marked
        /// with the library's Intercept attribute gets none in this stub; the library also adds the
        /// services named by that attribute.
        /// </summary>
        private static IInterceptor[] ResolveInterceptors(IComponentRegistration registration, IComponentContext context)
        {
            object services;
            if (!registration.Metadata.TryGetValue(InterceptorsPropertyName, out services))
            {
                return new IInterceptor[0];
            }
            return ((IEnumerable<Service>)services).Select(s => (IInterceptor)context.ResolveService(s)).ToArray();
        }
    }
}
