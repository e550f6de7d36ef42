/*
 * Checks that an InterceptorBase subclass can register a per-method exception handler through a
 * Castle DynamicProxy interface proxy. The handler takes exceptions of the registered type and its
 * subclasses and swallows them, and any other exception passes through to the caller.
 */
using System;
using Castle.DynamicProxy;
using ElteLix.Library.Interception;
using Xunit;

namespace ElteLix.Library.Tests
{
    public class InterceptorBaseTests
    {
        public interface IStore
        {
            void Save(string name);
        }

        public class Store : IStore
        {
            public void Save(string name)
            {
                // A null name throws ArgumentNullException, a subclass of ArgumentException, so
                // the handler gets it. Any other name throws InvalidOperationException, which no
                // handler covers.
                if (name == null) throw new ArgumentNullException("name");
                throw new InvalidOperationException("read only");
            }
        }

        public class StoreInterceptor : InterceptorBase
        {
            public ArgumentException Handled;

            public StoreInterceptor()
            {
                // The handler stores the exception it was given, so the test can check which
                // instance was caught.
                InterceptMethod("Save").OnException<ArgumentException>((invocation, exception) => Handled = exception);
            }
        }

        [Fact]
        public void ExceptionHandlerRunsForDerivedExceptionsAndOthersAreRethrown()
        {
            var interceptor = new StoreInterceptor();
            var store = new ProxyGenerator().CreateInterfaceProxyWithTarget<IStore>(new Store(), interceptor);

            // This call returns normally because the handler swallowed the exception.
            store.Save(null);

            Assert.IsType<ArgumentNullException>(interceptor.Handled);
            Assert.Throws<InvalidOperationException>(() => store.Save("a"));
        }
    }
}
