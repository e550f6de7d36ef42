/*
 * Fluent contract for attaching Castle DynamicProxy invocation handlers to a named method at the
 * before, invoke, after, exception and finally points. Each setter returns
 * IMethodInterceptionPoints, so calls can be chained.
 */
using System;

using Castle.DynamicProxy;

namespace ElteLix.Library.Interception
{
    public interface IMethodInterception
    {
        string MethodName { get; }
    }

    public interface IMethodInterceptionPoints : IMethodInterception
    {
        IMethodInterceptionPoints Before(Action<IInvocation> action);
        IMethodInterceptionPoints OnInvoke(Action<IInvocation> action);
        IMethodInterceptionPoints After(Action<IInvocation> action);
        IMethodInterceptionPoints OnException<TException>(Action<IInvocation, TException> action) where TException : Exception;
        IMethodInterceptionPoints Finally(Action<IInvocation> action);
    }
}
