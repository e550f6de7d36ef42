using System;
using System.Collections.Generic;

namespace ElteLix.IppCore {
	/// <summary>
	/// IoC container
	/// </summary>
	public static class IppServiceLocator {
		/// <summary>
		/// Keyed by the exact type argument, so a service registered as an interface is not found
		/// by asking for its concrete type, or the reverse.
		/// </summary>
		static readonly Dictionary<Type, object> Services =
			new Dictionary<Type, object>();

		/// <summary>
		/// Registers instance for service retrival
		/// </summary>
		/// <typeparam name="T">The exact service interface</typeparam>
		/// <param name="service">The service instance</param>
		public static void RegisterService<T>(T service) {
			// Re-registering the same type replaces the earlier instance or factory.
			Services[typeof (T)] = service;
		}

		/// <summary>
		/// Registers service factory for lazy service retrival
		/// </summary>
		/// <typeparam name="T">The exact service interface</typeparam>
		/// <param name="serviceFactory">Factory fuction for service instance</param>
		public static void RegisterService<T>(Func<T> serviceFactory) {
			Services[typeof(T)] =
				serviceFactory ?? throw new ArgumentNullException(nameof(serviceFactory));
		}

		/// <summary>
		/// Gets service by type
		/// </summary>
		/// <typeparam name="T">Service Type</typeparam>
		/// <returns>Service instance</returns>
		public static T GetService<T>() {
			object service;
			if (Services.TryGetValue(typeof (T), out service)) {
				// A stored Func<T> is treated as the factory and invoked on every call, so each
				// lookup gets a fresh instance unless the factory caches one.
				return service is Func<T> factory ? factory.Invoke() : (T) service;
			}
			// Unregistered types throw instead of returning default.
			throw new KeyNotFoundException("the requested service is not registered.");
		}
	}
}
