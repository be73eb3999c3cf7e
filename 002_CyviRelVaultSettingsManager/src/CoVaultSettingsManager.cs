using CyviRel.VAF.Configuration;
using CyviRel.VAF.Configuration.AdminConfigurations;
using CyviRel.VaultSettingsManager.JsonTargets;
using CyviRelAPI;
using Newtonsoft.Json;
using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using System.Reflection;
using System.Runtime.InteropServices;

namespace CyviRel.VaultSettingsManager
{
	/// <summary>
	/// The actual implementation of the vault setting manager.
	/// </summary>
	[Guid("4C4F2B79-89BF-57FA-A5C3-EDA1F9031095")]
	[ComVisible(true)]
	public class CoVaultSettingsManager : IVaultSettingsManager
	{
		/// <summary>
		/// Filled by SetLicenseForProductFeature and shared by reference with every request
		/// context, so later license changes affect contexts created afterwards.
		/// </summary>
		private Dictionary<ProductFeature, bool> licensedFeatures;

		public CoVaultSettingsManager()
		{
			// The handler is static: removing it before adding keeps one in the AppDomain, however
			// many instances are made.
			AppDomain.CurrentDomain.AssemblyResolve -= new ResolveEventHandler(CurrentDomainAssemblyResolve);
			AppDomain.CurrentDomain.AssemblyResolve += new ResolveEventHandler(CurrentDomainAssemblyResolve);
			this.licensedFeatures = new Dictionary<ProductFeature, bool>();
		}
		
		public string ExecuteExtensionMethod(Vault vault, long userId, string method, string input)
		{
			string domain;
			string command;
			string[] args;

			// The 'input' parameter should be a JSON string array of the form:
			//   [ "<domainPath>", "<domainCommand>", ... ]
			//
			try
			{
				// Input that is null or has fewer than two elements throws here and is reported
				// with the generic message below.
				var array = JsonConvert.DeserializeObject<string[]>(input);
				domain = array[0];
				command = array[1];
				args = array.Skip(2).ToArray();
			}
			catch(Exception ex)
			{
				throw new InvalidOperationException(
					"Expected at least 2 parameters to be passed in a JSON array string: [ \"<domainPath>\", \"<domainCommand>\", ... ].");
			}

			// GetDomain skips the login account check, and so does a user ID of zero or less.
			if (command != "GetDomain" && userId > 0)
			{
				try
				{
					vault.UserOperations.GetLoginAccountOfUser((int)userId);
				}
				catch (Exception ex)
				{
					// CyviRel request indicator.
				  if (command == "Validate")
				    return "";
					throw new InvalidOperationException(
						Resources.TextResources.Error_LoginAccountMissing);
				}
			}

			// Create the controller for performing the requested operation.
			VaultSettingsMFAdminController controller = new VaultSettingsMFAdminController(vault, method);

			// Create a request context representing the vault, the user, and the license states.
			VaultSettingRequestContext requestContext = new VaultSettingRequestContext(vault, (int)userId, this.licensedFeatures);

			return controller.ProcessRequest(requestContext, domain, command, args);
		}

		public string GetSettingsJson(Vault vault, long userId)
		{
			string domain = "VaultSettings";
			string command = "GetConfiguration";
			string[] args = null;

			// Special handling for the built-in vault extsension which reports a user ID of -102.
			if (userId == -102)
				userId = 0;

			// Create the controller for performing the requested operation.
			VaultSettingsMFAdminController controller = new VaultSettingsMFAdminController(vault, 
				"CyviRel.VaultSettings.BuiltInVaultExtensionMethod", allowSchemaGeneration: false);

			// Create a request context representing the vault, the user, and the license states.
			VaultSettingRequestContext requestContext = new VaultSettingRequestContext(vault, (int)userId, this.licensedFeatures);

			// Process the request.
			return controller.ProcessRequest(requestContext, domain, command, args);
		}

		public string GetClientSettings(Vault vault, long userId)
		{
			return new ClientJson(vault).LoadJson();
		}

		private static Assembly CurrentDomainAssemblyResolve(object sender, ResolveEventArgs args)
		{
			var directory = Path.GetDirectoryName(Assembly.GetExecutingAssembly().Location);
			var commaIndex = args.Name.IndexOf(',');
			var folderAssemblyName = commaIndex < 0 ? args.Name : args.Name.Substring(0, commaIndex);
			var folderAssembly = Path.Combine(directory, folderAssemblyName + ".dll");
			if (File.Exists(folderAssembly))
				return Assembly.LoadFrom(folderAssembly);

			// Falls back to the executing assembly only when the full names match exactly.
			if (Assembly.GetExecutingAssembly().FullName == args.Name)
				return Assembly.GetExecutingAssembly();
			
			return null;
		}

		public void SetLicenseForProductFeature(long productFeature, bool valid)
		{
			ProductFeature feature = (ProductFeature)productFeature;

			// Reporting a feature again overwrites its earlier state.
			if(licensedFeatures.ContainsKey(feature))
			{
				licensedFeatures[feature] = valid;
			}
			else
			{
				licensedFeatures.Add(feature, valid);
			}
		}
	}
}
