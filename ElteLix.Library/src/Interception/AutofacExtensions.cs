/*
 * Adds Autofac registration-builder extensions that send intercepted registrations, and the
 * container builder itself, through the shared InterceptorLoader singleton. The DynamicProxy2
 * interface or class proxy feature is switched on first, then each loaded factory may attach its
 * interceptors to that same builder.
 */
namespace ElteLix.Library.Interception
{
    using global::Autofac;
    using global::Autofac.Builder;
    using global::Autofac.Features.Scanning;
    using global::Autofac.Extras.DynamicProxy2;
    public static class AutofacExtensions
    {
        /// <summary>
        /// Hands the registration to each factory held by the loader and returns the same builder
        /// so chaining can continue; with no factories loaded it comes back unchanged.
        /// </summary>
        public static IRegistrationBuilder<TImplementor, TActivator, TRegistrationStyle> InterceptedByFactory<TImplementor, TActivator, TRegistrationStyle>(this IRegistrationBuilder<TImplementor, TActivator, TRegistrationStyle> registration)
        {
            return InterceptorLoader.Instance.InterceptComponent(registration);
        }

        public static IRegistrationBuilder<TImplementor, TActivator, TRegistrationStyle> InterfaceInterception<TImplementor, TActivator, TRegistrationStyle>(this IRegistrationBuilder<TImplementor, TActivator, TRegistrationStyle> registration)
        {
            return registration.EnableInterfaceInterceptors().InterceptedByFactory();
        }

        /// <summary>
        /// The constraint limits this to reflection-activated concrete types, the form that class
        /// proxies are built from.
        /// </summary>
        public static IRegistrationBuilder<TImplementor, TConcreteReflectionActivatorData, TRegistrationStyle> ClassInterception<TImplementor, TConcreteReflectionActivatorData, TRegistrationStyle>(this IRegistrationBuilder<TImplementor, TConcreteReflectionActivatorData, TRegistrationStyle> registration)
            where TConcreteReflectionActivatorData: ConcreteReflectionActivatorData
        {
            return registration.EnableClassInterceptors().InterceptedByFactory();
        }

        public static IRegistrationBuilder<TImplementor, ScanningActivatorData, TRegistrationStyle> InterceptedByClass<TImplementor, TRegistrationStyle>(this IRegistrationBuilder<TImplementor, ScanningActivatorData, TRegistrationStyle> registration)
        {
            return registration.EnableClassInterceptors().InterceptedByFactory();
        }

        /// <summary>
        /// Factories loaded or added after this call never receive the builder.
        /// </summary>
        public static void RegisterInterceptors(this ContainerBuilder builder)
        {
            InterceptorLoader.Instance.RegisterInterceptors(builder);
        }
    }
}
