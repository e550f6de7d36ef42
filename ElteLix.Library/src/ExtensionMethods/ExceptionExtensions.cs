/*
 * Exposes PSException.Slice as an extension with a null check. PrepareForRethrow passes an
 * exception through a delegate that calls Exception's PrepForRemoting method by name, or returns
 * the exception unchanged when that delegate could not be built.
 */
using System;
using System.Linq.Expressions;

namespace ElteLix.Library.ExtensionMethods
{
	public static class ExceptionExtensions
	{
		/// <summary>
		/// Built once when the class is initialized. It is null when the domain is not fully
		/// trusted, or when building, compiling or test-invoking the lambda failed.
		/// </summary>
		private static readonly Func<Exception, Exception> PrepForRemoting = GetPrepForRemoting();

		public static PSException Slice(this Exception exception)
		{
			if (exception == null)
			{
				throw new ArgumentNullException("exception");
			}

			return PSException.Slice(exception);
		}

		public static Exception PrepareForRethrow(this Exception exception)
		{
			if (PrepForRemoting == null)
			{
				return exception;
			}

			return PrepForRemoting(exception);
		}

		private static Func<Exception, Exception> GetPrepForRemoting()
		{
			try
			{
				if (AppDomain.CurrentDomain.IsFullyTrusted)
				{
					// exception => exception.PrepForRemoting()
					var exceptionParameter = Expression.Parameter(typeof(Exception));
					var call = Expression.Call(exceptionParameter, "PrepForRemoting", Type.EmptyTypes);
					var lambda = Expression.Lambda<Func<Exception, Exception>>(call, exceptionParameter);

					Func<Exception, Exception> prepForRemoting = lambda.Compile();

					// quick sanity check before we return it
					prepForRemoting(new Exception());

					return prepForRemoting;
				}
			}
			catch
			{
				// we couldn't successfully build, compile, or invoke the lambda
			}

			return null;
		}
	}
}
