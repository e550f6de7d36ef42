/*
 * Contract for setting up interception in an Autofac container: one method registers interceptors
 * on a ContainerBuilder, the other takes one component registration and returns a builder of the
 * same type for chaining.
 */
using Autofac;
using Autofac.Builder;

namespace ElteLix.Library.Interception
{
    public interface IInterceptorFactory
    {
        void RegisterInterceptors(ContainerBuilder builder);

        IRegistrationBuilder<
            TImplementor,
            TActivator,
            TRegistrationStyle
        > InterceptComponent<TImplementor, TActivator, TRegistrationStyle>(
                    IRegistrationBuilder<TImplementor, TActivator, TRegistrationStyle> registration
            );

    }
}
