using System;
using CyviRel.Extensibility.Applications;

namespace CyviRel.ExternalConnectorHost.ApplicationHosting.CrossDomain
{
	/// <summary>
	/// Turns an instance the host created into the vault application it runs.
	/// </summary>
	public static class ApplicationBaseProxy
	{
		/// <summary>
		/// The instance as a vault application. An application of this domain, or one reached
		/// through a remoting proxy, is already one and keeps its own interfaces, so it is returned
		/// as it is; anything else (no instance, when the class was not found) is refused.
		/// </summary>
		/// <exception cref="ArgumentException">The instance is not a vault application.</exception>
		public static ApplicationBase WrapAsNeeded( object instance )
		{
			if ( instance is ApplicationBase application )
				return application;

			throw new ArgumentException( instance == null
				? "No application was created: the class was not found."
				: "The class " + instance.GetType().FullName + " is not a vault application.", nameof( instance ) );
		}
	}
}
