using System;
using System.Reflection;

namespace Telvovio.General.ApplicationInterface {
	/// <summary>
	/// The application info of a service class: phase from its Faze attribute, revision from its assembly's version.
	/// </summary>
	public class GApplicationInfo : IGApplicationInfo, IGObject {
		private static Assembly ThisAssembly => typeof(GApplicationInfo).Assembly;

		/// <summary>The info of service class <paramref name="serviceType"/> run from <paramref name="applicationPath"/>.</summary>
		public GApplicationInfo(Type serviceType, string applicationPath) {
			if (serviceType == null)
				throw new GArgumentNullException(23120001, nameof(serviceType));
			FazeAttribute faze = (FazeAttribute)Attribute.GetCustomAttribute(serviceType, typeof(FazeAttribute), true);
			if (string.IsNullOrWhiteSpace(faze?.Faze))
				throw new GException(23120002, ThisAssembly, serviceType.FullName);
			Faze.DbValue = faze.Faze.Trim();
			Revize.DbValue = serviceType.Assembly.GetName().Version?.ToString();
			ApplicationPath = applicationPath;
		}

		/// <inheritdoc/>
		public GStringValue Faze { get; } = new GStringValue();
		/// <inheritdoc/>
		public GStringValue Revize { get; } = new GStringValue();
		/// <summary>Directory the application runs from.</summary>
		public string ApplicationPath { get; }
	}
}
