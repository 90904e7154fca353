using System;
using System.Collections.Concurrent;

namespace Telvovio.General {
	/// <summary>
	/// One registered instance per service interface.
	/// </summary>
	public static class GComponentCatalog {
		private static readonly ConcurrentDictionary<Type, object> m_oComponents = new ConcurrentDictionary<Type, object>();

		/// <summary>Registers <paramref name="instance"/> as the component of <typeparamref name="T"/>, replacing an earlier one.</summary>
		public static void Register<T>(T instance) {
			m_oComponents[typeof(T)] = instance;
		}

		/// <summary>The component registered for <typeparamref name="T"/>, or default when there is none.</summary>
		public static T Get<T>() => m_oComponents.TryGetValue(typeof(T), out object instance) ? (T)instance : default(T);
	}
}
