using CyviRel.ExternalConnectorHost.ApplicationHosting;
using CyviRel.ExternalConnectorHost.ApplicationHosting.CrossDomain;
using CyviRel.ExternalConnectorHost.RemotingServices;
using System;

namespace CyviRel.ExternalConnectorHost.GroundLink.GroundAgent
{
	/// <summary>
	/// Creates <see cref="CyviRel.Extensibility.Applications.ApplicationBase"/> for the ground link application.
	/// </summary>
	public class GroundApplicationFactory
	{
		/// <summary>
		/// The assembly path.
		/// </summary>
		private readonly string assemblyPath;

		/// <summary>
		/// The class name.
		/// </summary>
		private readonly string className;

		/// <summary>
		/// Constructs the instance.
		/// </summary>
		public GroundApplicationFactory(string appInfoAssemblyPath, string appInfoApplicationClassName)
		{
			// Used to load the application by reflection, and also copied into the info built by
			// CreateAndInitializeRemoteApplication.
			this.assemblyPath = appInfoAssemblyPath;
			this.className = appInfoApplicationClassName;
		}

		/// <summary>
		/// Creates the application, loads and initializes it.
		/// </summary>
		public virtual Extensibility.Applications.ApplicationBase CreateAndInitializeApplication(
			Extensibility.Applications.IOperationContext operationContext,
			Extensibility.Applications.IApplicationContext applicationContext,
			CyviRelAPI.Vault configurationVault = null)
		{
			// Load the application from its assembly, wrapped for cross domain use as needed.
			Extensibility.Applications.ApplicationBase applicationInstance = ApplicationBaseProxy.WrapAsNeeded(
				System.Reflection.Assembly.LoadFrom(this.assemblyPath).CreateInstance(this.className));

			//If we can and need to, use the custom vault connection to get configurations.
			if (applicationInstance is Extensibility.GroundLink.IAlternateVaultConfigurable configurable)
				if (configurationVault != null)
					configurable.SetConfigurationVault(configurationVault);

			// Runs after the configuration vault is set, so the application can already read
			// configuration from it during Initialize.
			applicationInstance.Initialize(operationContext, applicationContext);
			return applicationInstance;
		}

		/// <summary>
		/// Create general application info for the remote application.
		/// </summary>
		/// <param name="appContext"></param>
		/// <param name="operationContext"></param>
		/// <returns></returns>
		public virtual Extensibility.Applications.ApplicationBase CreateAndInitializeRemoteApplication(
			Extensibility.Applications.IApplicationContext appContext,
			Extensibility.Applications.IOperationContext operationContext,
			Extensibility.Applications.IServerAccess serverAccess,
			out VaultApplicationInfo remoteAppContext)
		{
			// Identity, version, path, temp path and license code are copied from the local
			// context; assembly path and class name come from this factory.
			remoteAppContext = new ApplicationHosting.VaultApplicationInfo(
				appContext.Guid,
				appContext.Name,
				appContext.ApplicationInfo.Version,
				appContext.ApplicationInfo.Description,
				appContext.ApplicationInfo.Publisher,
				this.assemblyPath,
				this.className,
				appContext.Path,
				appContext.TempPath,
				appContext.LicenseCode);

			// The remote application's permanent vault is the operation's transaction vault; the
			// original permanent vault is passed on only as the configuration vault.
			remoteAppContext.PermanentVault = operationContext.TransactionVault;
			remoteAppContext.ServerAccess = serverAccess;
			// The configuration vault takes effect only if the application implements
			// IAlternateVaultConfigurable.
			return CreateAndInitializeApplication(operationContext, remoteAppContext, appContext.PermanentVault);
		}
	}
}
