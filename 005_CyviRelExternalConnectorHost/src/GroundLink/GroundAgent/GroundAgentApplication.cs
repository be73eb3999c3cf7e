/*
 * Runs the ground-side proxy as an application that acts both as its own repository-connector
 * service and as the root node of a configuration domain registered with an admin configuration
 * manager. Initialize must run first, because it sets the application context, builds the admin
 * manager and loads the cached settings that the other methods read. Configuration requests arrive
 * as extension method calls and are handed to the admin manager. The status dashboard combines the
 * cached settings with status objects fetched from other application extensions. Saving replaces
 * the cached settings and starts a background vault-structure notification.
 */
using CyviRel.Extensibility.Applications;
using CyviRel.Extensibility.ExternalRepositories;
using CyviRel.ExternalConnectorHost.GroundLink.Configuration;
using CyviRel.VAF.Configuration;
using CyviRel.VAF.Configuration.AdminConfigurations;
using CyviRel.VAF.Configuration.Domain;
using CyviRel.VAF.Configuration.Domain.Dashboards;
using CyviRel.VAF.Configuration.JsonEditor;
using System;
using System.Collections.Generic;
using System.Diagnostics.CodeAnalysis;
using System.Linq;
using System.Security;
using System.Threading.Tasks;

namespace CyviRel.ExternalConnectorHost.GroundLink.GroundAgent
{
	class GroundAgentApplication : ApplicationBase, IRepositoryConnectorService, IService, IExtensionMethodTarget, IServiceConfigurationDomainNode, IConfigurationDomainNode
	{
		/// <summary>
		/// Fixed identifier used when the admin manager is created, and the source of Guid,
		/// ServiceId and GetID.
		/// </summary>
		public static Guid AppGuid { get; private set; } = Guid.Parse("{2D3B57A0-4F72-41DC-91FF-3302339AFF09}");

		private const string NvsNamespace = "CyviRel.Settings";
		private const string NvsKey = "GroundAgent";
		/// <summary>
		/// Injected helper or, by default, a GroundAgentSettingsHelper; it loads, redacts, saves,
		/// validates and supplies the schema for the settings.
		/// </summary>
		private SettingsHelper<GroundAgentSettings> settingsHelper;
		private ImlAdminConfigurationManager adminManager;

		/// <summary>
		/// Cached settings: loaded in Initialize, replaced in SaveConfiguration, and read by the
		/// dashboard and the status summary, so those need Initialize to have run.
		/// </summary>
		private GroundAgentSettings settings;
		private IApplicationContext appContext;

		public CyviRelAPI.Vault PermanentVault => appContext.PermanentVault;

		public GroundAgentApplication() : this(null) { }

		public Guid Guid { get; private set; } = AppGuid;

		public GroundAgentApplication(SettingsHelper<GroundAgentSettings> settingsHelper = null)
		{
			this.settingsHelper = settingsHelper ?? new GroundAgentSettingsHelper();
		}

		public override void Initialize(IOperationContext operationContext, IApplicationContext applicationContext)
		{
			// Set before the admin manager is built, because PermanentVault reads appContext.
			appContext = applicationContext;
			adminManager = new ImlAdminConfigurationManager(PermanentVault, CyviRel.VAF.Configuration.Domain.ConfigurationDomain.DefaultNamespaces.ConnectorDomains, AppGuid);
			// Registers this object as the root node, so the admin manager can route requests to
			// the node methods below.
			adminManager.AddRootNode(this);

			settings = this.settingsHelper.Load(operationContext.TransactionVault);
		}

		public override void Reinitialize(IOperationContext operationContext, IApplicationContext applicationContext)
		{
			// Only the context is refreshed; the admin manager and cached settings from Initialize
			// are kept.
			appContext = applicationContext;
		}

		public override void Uninitialize(IOperationContext operationContext, IApplicationContext applicationContext)
		{
		}

		/// <summary>
		/// The application exposes exactly one service, itself.
		/// </summary>
		public override IEnumerable<IService> Services => new[] { this };
		public string Name => Strings.GroundLink_ProxyApplicationName;

		public IRepositoryConnection CreateRepositoryConnection(IOperationContext operationContext, string connectionId)
		{
			throw new NotImplementedException();
		}

		public IEnumerable<string> GetRepositoryConnectionIds(IOperationContext operationContext, bool refresh)
		{
			return new string[] { };
		}

		public bool CheckExtensionMethodAccess(IOperationContext operationContext, string instance, string method)
		{
			return true;
		}

		public string ExecuteExtensionMethod(IOperationContext operationContext, string instance, string method, string input)
		{
			var configurationContext = new ImlConfigurationRequestContext(operationContext.TransactionVault);
			// Every instance and method name goes to the admin manager, and the input is passed
			// both as the request body and as the only argument.
			return adminManager.ProcessRequest(configurationContext, input, method, new string[] { input });
		}

		/// <summary>
		/// The "D" format gives the hyphenated 36-character form without braces.
		/// </summary>
		public string ServiceId => Guid.ToString("D");

		public CyviRel.Extensibility.ExternalObjectTypes.ConfigurationMode Configurability => throw new NotImplementedException();

		public ConfigurationDomain.Capabilities GetCapabilities()
		{
			return ConfigurationDomain.Capabilities.HasDashboard | ConfigurationDomain.Capabilities.HasConfiguration;
		}

		public IEnumerable<CustomDomainCommand> GetCommands(IConfigurationRequestContext context)
		{
			throw new NotImplementedException();
		}

		public string GetConfiguration(IConfigurationRequestContext context)
		{
			// Returns the stored settings in redacted form, not the cached object.
			return settingsHelper.LoadRedactedText(context);
		}

		public Schema GetConfigurationSchema(IConfigurationRequestContext context)
		{
			return settingsHelper.GetSchema(context);
		}

		/// <summary>
		/// Builds the dashboard in a fixed order: header, connection panel, connector apps panel,
		/// then the incompatible apps panel, which is added only if it gained entries.
		/// </summary>
		public string GetDashboardContent(IConfigurationRequestContext context)
		{
			var dashboard = new StatusDashboard();
			dashboard.RefreshInterval = 10;
			// Resource text is escaped with SecurityElement.Escape, so characters such as < or &
			// cannot break the surrounding markup.
			dashboard.Contents.Add(new DashboardCustomContent(
				"<div style=\"margin-top:1em;\">" +
				 "<div style=\"float:right; position: relative;" +
				  "background: url( './img/conf_groundlink.png') no-repeat;" +
				  "width: 128px; height:128px;\"></div>" +
				 Escape(Strings.GroundLinkDashboardTopText) +
				"</div>"));

			
			var stateItem = new DashboardText();
			var status = new DomainStatusSummary();
			// Gives the first text from the cached settings; status objects found later may
			// overwrite or extend it.
			if (settingsHelper.IsValid(context.Vault, settings))
			{
				stateItem.Text = string.Format(Strings.GroundLink_ProxyConnected, settings.Channel.VaultGuid, settings.Channel.NetworkAddress);
			}
			else
			{
				stateItem.Text = Strings.GroundLink_ProxyNeverConnected;
				status.Status = CyviRel.VAF.Configuration.Domain.DomainStatus.Warning;
			}

			var connectionInfoPanels = new DashboardContentCollection();
			dashboard.Contents.Add(new DashboardPanel()
			{
				InnerContent = connectionInfoPanels
			});
			connectionInfoPanels.Add(new DashboardPanel()
			{
				Title = Strings.GroundLink_ProxyConnectionHeader,
				InnerContent = stateItem,
				StatusSummary = status
			});


			var connectorAppsContent = new DashboardContentCollection();
			dashboard.Contents.Add(new DashboardPanel
			{
				Title = Strings.GroundLink_ProxyConnectorAppsHeader,
				InnerContent = connectorAppsContent,
			});

			var incompatibleAppsContent = new DashboardContentCollection();
			var incompatibleAppsPanel = new DashboardPanel
			{
				Title = Strings.GroundLink_ProxyIncompatibleAppsHeader,
				InnerContent = incompatibleAppsContent
			};
			// The intro text is always the first item, which is why the end of the method tests
			// for more than one item.
			incompatibleAppsContent.Add(new DashboardText(Strings.GroundLinkDashboardErrorIntro));

			// Find the status of all remote repositories.
			IEnumerable<ApplicationExtensionInfo> extList = null;
			// On failure the error goes into the incompatible panel and extList stays null, so the
			// loop below runs over an empty sequence.
			try
			{
				extList = appContext.ServerAccess.ApplicationExtensions.GetApplicationExtensionInfos("CyviRel.ExternalConnectorHost.GroundLink.GroundLinkStatusInfo");
			}
			catch (Exception ex)
			{
				var exMessage = Strings.GroundLink_AppStatusQueryFailed + "\n" + ex.Message;
				incompatibleAppsContent.Add(new DashboardPanel()
				{
					InnerContent = new DashboardText(exMessage),
					StatusSummary = new DomainStatusSummary
					{
						Status = CyviRel.VAF.Configuration.Domain.DomainStatus.Error,
					}
				});
			}
		
			bool foundInfo = false;
			foreach(var ext in extList ?? Enumerable.Empty<ApplicationExtensionInfo>())
			{
				// The as cast yields null for extensions that are not GroundLinkStatusInfo, and
				// those are skipped.
				var statusObj = appContext.ServerAccess.ApplicationExtensions
					.GetApplicationExtension(ext.ApplicationInfo.Guid, ext.ExtensionInfo.ExtensionType, ext.ExtensionInfo.InstanceId, null) 
					as GroundLinkStatusInfo;

				if (statusObj != null)
				{
					if (!String.IsNullOrEmpty(statusObj.VaultName))
					{
						stateItem.Text = string.Format(Strings.GroundLink_ProxyConnected2, statusObj.VaultName, statusObj.VaultGuid, settings.Channel.NetworkAddress);
					}

					if (statusObj.HasFlag(GroundLinkStatusFlags.Incompatible))
					{
						// For an incompatible connector, a license error is shown in place of the
						// error list.
						var errorMsg = string.Format(Strings.GroundLink_ConnectorGuid, statusObj.Guid.ToString()) + "\n";
						if(statusObj.LicenseError != null){
							errorMsg += string.Format(Strings.GroundLink_LicenceError, statusObj.LicenseError) + "\n";
						}
						else {
							errorMsg += string.Join("\n", statusObj.Errors) + "\n";
						}

						incompatibleAppsContent.Add(new DashboardPanel()
						{
							Title = statusObj.Name,
							InnerContent = new DashboardText(errorMsg),
							StatusSummary = new DomainStatusSummary
							{
								Status = CyviRel.VAF.Configuration.Domain.DomainStatus.Error,
							}
						});
					}
					else
					{
						var connectorDashboardPanel = new DashboardPanel
						{
							Title = statusObj.Name
						};
						connectorAppsContent.Add(connectorDashboardPanel);
						var connSection = new DashboardList();
						bool foundStagedConfig = false;
						if (statusObj.Connections != null)
						{
							// Connections are listed by name; each item text holds the
							// staged-config message, the disabled message, or both joined by a
							// newline.
							foreach (var conn in statusObj.Connections.OrderBy(c => c.Value.Name))
							{
								var msg = "";
								var connectionItem = new DashboardListItem()
								{
									Title = conn.Value.Name,
								};
								connSection.Items.Add(connectionItem);

								if (conn.Value.HasStagedConfig)
								{
									msg += Strings.GroundLink_StagedConfProxyMsg;
									foundStagedConfig = true;
								}
								if (!conn.Value.CanConnect)
								{
									if (msg.Length > 0) { msg += "\n"; }
									msg += Strings.GroundLink_ConnectionDisabled;
								}
								connectionItem.InnerContent = new DashboardText(msg);
							}

							// With no connections the panel keeps no inner content and shows only
							// its title and status.
							if (connSection.Items.Count > 0)
							{
								connectorDashboardPanel.InnerContent = connSection;
							}
						}

						// Priority: staged config gives Transitive, else Connected gives Ok, else
						// Created gives Warning, else Error; a remote license error below
						// overrides any of these.
						connectorDashboardPanel.StatusSummary = new DomainStatusSummary();
						if (foundStagedConfig)
						{
							connectorDashboardPanel.StatusSummary.Status = CyviRel.VAF.Configuration.Domain.DomainStatus.Transitive;
						}
						else if (statusObj.HasFlag(GroundLinkStatusFlags.Connected))
						{
							connectorDashboardPanel.StatusSummary.Status = CyviRel.VAF.Configuration.Domain.DomainStatus.Ok;
						}
						else if (statusObj.HasFlag(GroundLinkStatusFlags.Created))
						{
							connectorDashboardPanel.StatusSummary.Status = CyviRel.VAF.Configuration.Domain.DomainStatus.Warning;
						}
						else
						{
							connectorDashboardPanel.StatusSummary.Status = CyviRel.VAF.Configuration.Domain.DomainStatus.Error;
						}

						if(!String.IsNullOrEmpty(statusObj.RemoteLicenseError))
						{
							connectorDashboardPanel.StatusSummary.Status = CyviRel.VAF.Configuration.Domain.DomainStatus.Transitive;
							connectorDashboardPanel.StatusSummary.Label = Strings.GroundLink_InvalidLicenseStatus;
							connectorDashboardPanel.StatusSummary.Description = statusObj.RemoteLicenseError;
						}
					}
					// Only the first status object that is neither incompatible nor license-failed
					// adds times and sets the connection status; foundInfo blocks later ones.
					if (!foundInfo && !statusObj.HasFlag(GroundLinkStatusFlags.Incompatible) && !statusObj.HasFlag(GroundLinkStatusFlags.LicenseError))
					{
						stateItem.Text += "\n\n" + String.Format(Strings.GroundLink_LocalTime, DateTime.Now) + "\n";
						// A MinValue disconnect time is read as connected; otherwise the
						// connection is shown as offline with Error status.
						if (statusObj.TimeOfDisconnect != DateTime.MinValue)
						{
							status.Status = CyviRel.VAF.Configuration.Domain.DomainStatus.Error;
							status.Label = Strings.GroundLink_OfflineStatus;
							stateItem.Text += String.Format(Strings.GroundLink_DisconnectedSince, statusObj.TimeOfDisconnect) + "\n";
							if (statusObj.TimeOfConnectTry != DateTime.MinValue)
							{
								stateItem.Text += String.Format(Strings.GroundLink_LastConnectAttempt, statusObj.TimeOfConnectTry) + "\n";
							}
						}
						else
						{
							status.Status = CyviRel.VAF.Configuration.Domain.DomainStatus.Ok;
							stateItem.Text += String.Format(Strings.GroundLink_ConnectedSince, statusObj.TimeOfConnectTry) + "\n";
						}
						foundInfo = true;
					}

					// The last connection error is appended for every status object, not just the
					// first one.
					if (!String.IsNullOrEmpty(statusObj.LastConnectionError))
					{
						stateItem.Text += String.Format(Strings.GroundLink_LastError, statusObj.LastConnectionError) + "\n";
					}

				}
			}

			// A placeholder panel keeps the section from being empty when no compatible connector
			// reported.
			if (connectorAppsContent.Count == 0)
			{
				connectorAppsContent.Add(new DashboardPanel
				{
					Title = Strings.GroundLink_NoRepoServices,
					StatusSummary = new DomainStatusSummary()
					{
						Status = CyviRel.VAF.Configuration.Domain.DomainStatus.Transitive
					}
				});
			}

			// More than the intro item means at least one failure or incompatible connector to
			// show.
			if (incompatibleAppsContent.Count > 1)
			{
				dashboard.Contents.Add(incompatibleAppsPanel);
			}

			return dashboard.ToString();
		}

		public string GetDescription(IConfigurationRequestContext context)
		{
			return Strings.GroundLinkTopDescription;
		}

		[SuppressMessage("Naming", "Jubjubnest_NameMethodsWithPascalCasing", Justification = "Interface method, we can't choose the name.")]
		public string GetID()
		{
			return ServiceId;
		}

		/// <summary>
		/// The node is named after the permanent vault, so it depends on Initialize having set the
		/// context.
		/// </summary>
		public string GetName(IConfigurationRequestContext context)
		{
			return PermanentVault.Name;
		}

		public int GetSortPriority(IConfigurationRequestContext context)
		{
			return 99;
		}

		/// <summary>
		/// Enabled is checked before validity, so disabled settings show Warning even when they are
		/// also invalid.
		/// </summary>
		public DomainStatusSummary GetStatusSummary(IConfigurationRequestContext context)
		{
			var ret = new DomainStatusSummary();
			if(!settings.Enabled)
			{
				ret.Status = DomainStatus.Warning;
				ret.Label = Strings.GroundLink_ProxyStatus_Disabled;
			}
			else if (!settingsHelper.IsValid(context.Vault, settings))
			{
				ret.Status = DomainStatus.Error;
				ret.Label = Strings.GroundLink_ProxyStatus_Error;
			}
			else
			{
				ret.Status = DomainStatus.Ok;
				ret.Label = Strings.GroundLink_ProxyStatus_Enabled;
			}
			return ret;
		}

		public IEnumerable<IConfigurationDomainNode> GetSubDomainNodes(IConfigurationRequestContext context)
		{
			throw new NotImplementedException();
		}

		public void SaveConfiguration(IConfigurationRequestContext context, string configuration, ClientOperations clientOps)
		{
			// The cache is replaced with what the helper saved before reinitialization starts, so
			// later dashboard and status calls see the new settings.
			settings = settingsHelper.SaveRedactedText(context, configuration);
			ForceReinitialization();
			// Passing null asks the client to refresh its status display.
			clientOps.UpdateStatus(null);
		}

		public IEnumerable<ValidationFinding> Validate(IConfigurationRequestContext context, string configuration = null)
		{
			return settingsHelper.ValidateSettings(context.Vault, configuration);
		}

		private void ForceReinitialization()
		{
			// Runs on the thread pool, so SaveConfiguration returns without waiting for the
			// notification.
			Task.Run(() => appContext.ServerAccess.RepositoryConnectors.NotifyVaultStructureChange());
		}

		private string Escape(string content)
		{
			return SecurityElement.Escape(content);
		}
	}

	/// <summary>
	/// Binds the settings to the "CyviRel.Settings" namespace and "GroundAgent" key at system
	/// administrator level, and uses the Strings resources for localized text.
	/// </summary>
	public class GroundAgentSettingsHelper : SettingsHelper<GroundAgentSettings>
	{
		public GroundAgentSettingsHelper() : base("CyviRel.Settings", "GroundAgent", "Ground Link Proxy", CyviRel.VAF.Configuration.SecurityAttribute.UserLevel.SystemAdministrator)
		{
			ResourceManager = Strings.ResourceManager;
		}
	}
}
