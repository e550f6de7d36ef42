/*
 * A Castle DynamicProxy interceptor that keeps its hooks per intercepted method name. Each call
 * finds or creates the hook set for that name, runs Before, OnInvoke and After in order, sends any
 * exception to a handler picked by exception type, and runs Finally last. Derived classes register
 * hooks fluently through InterceptMethod, or through InterceptMethodWithReflection, which also
 * binds public instance methods named before_, onInvoke_, after_, finally_ or onException_ plus
 * the method name. Unset hooks do nothing, except OnInvoke, which proceeds to the target, and
 * exception handling, which rethrows.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using Castle.DynamicProxy;

namespace ElteLix.Library.Interception
{
	public class InterceptorBase : IInterceptor
	{
		/// <summary>
		/// Holds one entry per method name, so overloads share one hook set; a lock guards it.
		/// </summary>
		private readonly List<MethodInterceptionPoint> _methodInterceptionPoints;

		protected InterceptorBase()
		{
			_methodInterceptionPoints = new List<MethodInterceptionPoint>();
		}

		public virtual void Intercept(IInvocation invocation)
		{
			var methodInterceptionPoints = GetMethodInterceptionPoint(invocation.Method.Name);

			try
			{
				// An exception from Before skips OnInvoke and After, and one from OnInvoke skips
				// After. When the chosen handler rethrows, the exception leaves Intercept after
				// Finally has run.
				methodInterceptionPoints.Before(invocation);
				methodInterceptionPoints.OnInvoke(invocation);
				methodInterceptionPoints.After(invocation);
			}
			catch (Exception ex)
			{
				methodInterceptionPoints.OnException(invocation, ex);
			}
			finally
			{
				methodInterceptionPoints.Finally(invocation);
			}
		}

		private IInterceptionPoints GetMethodInterceptionPoint(string methodName)
		{
			lock (_methodInterceptionPoints)
			{
				var methodInterceptionPoint = _methodInterceptionPoints.FirstOrDefault(mi => ((IMethodInterception)mi).MethodName == methodName);
				if (methodInterceptionPoint == null)
				{
					// A name that reaches here unregistered gets a point built without reflection,
					// so named hook methods bind only for names registered earlier through
					// InterceptMethodWithReflection. The lock is re-entrant, so the nested lock in
					// InterceptMethod does not deadlock.
					return (IInterceptionPoints)InterceptMethod(methodName);
				}

				return methodInterceptionPoint;
			}
		}

		public IMethodInterceptionPoints InterceptMethod(string methodName)
		{
			return InterceptMethod(methodName, true);
		}

		public IMethodInterceptionPoints InterceptMethodWithReflection(string methodName)
		{
			return InterceptMethod(methodName, false);
		}

		private IMethodInterceptionPoints InterceptMethod(string methodName, bool disableReflection)
		{
			lock (_methodInterceptionPoints)
			{
				// The first registration for a name wins: a later call returns the existing point
				// unchanged, even if it asks for a different reflection setting.
				var methodInterceptionPoint = _methodInterceptionPoints.FirstOrDefault(mi => ((IMethodInterception)mi).MethodName == methodName);
				if (methodInterceptionPoint == null)
				{
					methodInterceptionPoint = new MethodInterceptionPoint(this, methodName, disableReflection);
					_methodInterceptionPoints.Add(methodInterceptionPoint);
				}

				return methodInterceptionPoint;
			}
		}

		internal class MethodInterceptionPoint : IMethodInterception, IInterceptionPoints, IMethodInterceptionPoints
		{
			private string methodName;
			private IDictionary<Type, Action<IInvocation, Exception>> exceptions;

			public MethodInterceptionPoint(object instance, string methodName, bool disableReflection)
			{
				// Each hook takes the reflected method when reflection is on and such a method
				// exists, and its fallback otherwise. The exception hook is stored as the handler
				// for Exception itself.
				this.methodName = methodName;
				exceptions = new Dictionary<Type, Action<IInvocation, Exception>>();

				((IInterceptionPoints)this).Before = (disableReflection
					? null
					: CreateLambdaDelegate<Action<IInvocation>>(instance, "before_" + methodName)) ??
					  ((IInvocation invocation) => { });

				((IInterceptionPoints)this).OnInvoke = (disableReflection
					? null
					: CreateLambdaDelegate<Action<IInvocation>>(instance, "onInvoke_" + methodName)) ??
					  ((IInvocation invocation) => { invocation.Proceed(); });

				((IInterceptionPoints)this).After = (disableReflection
					? null
					: CreateLambdaDelegate<Action<IInvocation>>(instance, "after_" + methodName)) ??
					  ((IInvocation invocation) => { });

				((IInterceptionPoints)this).Finally = (disableReflection
					? null
					: CreateLambdaDelegate<Action<IInvocation>>(instance, "finally_" + methodName)) ??
					  ((IInvocation invocation) => { });

				var onException = (disableReflection
					? null
					: CreateLambdaDelegate<Action<IInvocation, Exception>>(instance, "onException_" + methodName)) ??
					  ((IInvocation invocation, Exception exception) => { throw exception; });

				((IMethodInterceptionPoints)this).OnException<Exception>(onException);
			}

			string IMethodInterception.MethodName
			{
				get { return methodName; }
			}

			Action<IInvocation> IInterceptionPoints.Before { get; set; }
			Action<IInvocation> IInterceptionPoints.OnInvoke { get; set; }
			Action<IInvocation> IInterceptionPoints.After { get; set; }
			/// <summary>
			/// Read-only, so exception dispatch goes through HandleException and the handlers keyed
			/// by type.
			/// </summary>
			Action<IInvocation, Exception> IInterceptionPoints.OnException { get { return HandleException; } }
			Action<IInvocation> IInterceptionPoints.Finally { get; set; }

			/// <summary>
			/// The fluent setters ignore null, which keeps the current hook, and return this for
			/// chaining.
			/// </summary>
			IMethodInterceptionPoints IMethodInterceptionPoints.Before(Action<IInvocation> action)
			{
				((IInterceptionPoints)this).Before = action ?? ((IInterceptionPoints)this).Before;
				return this;
			}

			IMethodInterceptionPoints IMethodInterceptionPoints.OnInvoke(Action<IInvocation> action)
			{
				((IInterceptionPoints)this).OnInvoke = action ?? ((IInterceptionPoints)this).OnInvoke;
				return this;
			}

			IMethodInterceptionPoints IMethodInterceptionPoints.After(Action<IInvocation> action)
			{
				((IInterceptionPoints)this).After = action ?? ((IInterceptionPoints)this).After;
				return this;
			}

			IMethodInterceptionPoints IMethodInterceptionPoints.OnException<TException>(Action<IInvocation, TException> action)
			{
				// Registering the same exception type again replaces its handler, and null is
				// ignored. The as cast in the wrapper succeeds because HandleException only picks
				// a handler whose type is the thrown type or one of its bases.
				if (exceptions.ContainsKey(typeof(TException)) && action != null)
				{
					exceptions[typeof(TException)] = (invocation, exception) => action(invocation, exception as TException);
				}
				else if (action != null)
				{
					exceptions.Add(typeof(TException), (invocation, exception) => action(invocation, exception as TException));
				}

				return this;
			}

			IMethodInterceptionPoints IMethodInterceptionPoints.Finally(Action<IInvocation> action)
			{
				((IInterceptionPoints)this).Finally = action ?? ((IInterceptionPoints)this).Finally;
				return this;
			}

			/// <summary>
			/// Tries the exact runtime type, then each base type up to the Exception handler, so
			/// an ArgumentNullException reaches an ArgumentException handler.
			/// </summary>
			private void HandleException(IInvocation invocation, Exception exception)
			{
				var exceptionType = exception.GetType();
				var exceptionAction = exceptions.SingleOrDefault(kvp => kvp.Key == exceptionType);
				// A missing key yields a default pair whose Key is null. With handlers for
				// ArgumentException and Exception, an ArgumentNullException matches
				// ArgumentException one step up, and an InvalidOperationException walks up through
				// SystemException to Exception.
				while (exceptionAction.Key == null && exceptionType != typeof(Exception))
				{
					exceptionType = exceptionType.BaseType;
					exceptionAction = exceptions.SingleOrDefault(kvp => kvp.Key == exceptionType);
				}

				var action = exceptionAction.Value ?? ((i, e) => { throw e; });
				action(invocation, exception);
			}

			/// <summary>
			/// Returns null when the instance's type has no public instance method of that name. An
			/// overloaded name makes GetMethod throw AmbiguousMatchException.
			/// </summary>
			public static TDelegate CreateLambdaDelegate<TDelegate>(object instance, string methodName)
			{
				var instanceType = instance.GetType();

				//Find method of correct name but don't care about return type
				var methodInfo = instanceType.GetMethod(methodName, System.Reflection.BindingFlags.Public | System.Reflection.BindingFlags.Instance);
				if (methodInfo != null)
				{
					// The lambda's parameters mirror the method's own, so they must match
					// TDelegate's parameter types or Lambda throws.
					var parameters = methodInfo.GetParameters().Select(parameterInfo => System.Linq.Expressions.Expression.Parameter(parameterInfo.ParameterType)).ToArray();

					//This line converts the MethodInfo into a delegate that can be called
					var instanceExpression = instance == null ? null : System.Linq.Expressions.Expression.Constant(instance);
					System.Linq.Expressions.Expression body = System.Linq.Expressions.Expression.Call(instanceExpression, methodInfo, parameters);

					// compile the full lambda expression to a delegate
					return System.Linq.Expressions.Expression.Lambda<TDelegate>(body, parameters).Compile();
				}

				return default(TDelegate);
			}
		}

		/// <summary>
		/// The resolved hooks that Intercept runs for one method name.
		/// </summary>
		public interface IInterceptionPoints
		{
			Action<IInvocation> Before { get; set; }
			Action<IInvocation> OnInvoke { get; set; }
			Action<IInvocation> After { get; set; }
			Action<IInvocation, Exception> OnException { get; }
			Action<IInvocation> Finally { get; set; }
		}
	}
}
