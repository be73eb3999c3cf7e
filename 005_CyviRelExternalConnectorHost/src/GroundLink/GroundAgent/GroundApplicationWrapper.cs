/*
 * Wraps a locally hosted application so that its repository connector services can be served over
 * a remoting client to a counterpart running on the cloud side. Initialize loads settings, creates
 * the local app through the factory and checks it against the requirements, then starts the
 * remoting client only when support, the Enabled setting and settings validity all hold.
 * Connection events register this app with the cloud agent and may download a newer extensibility
 * assembly. When the cloud side calls InitializeRemoteRepositoryServices, a remote app instance is
 * created and its connections are recorded in a shared status object, which the status extension
 * returns. Configuration extension methods are intercepted so that edits are staged in vault
 * named-value storage and are saved only after a password check, while Reinitialize, Uninitialize,
 * PrepareToStop and Disconnect tear the remote app down and stop or restart the client.
 */
using System;
using System.Collections.Generic;
using System.Diagnostics;
using System.Drawing;
using System.IO;
using System.Linq;
using System.Reflection;
using System.Runtime.Serialization.Json;
using System.Threading.Tasks;
using CyviRel.ExternalConnectorHost.ApplicationHosting;
using CyviRel.ExternalConnectorHost.ApplicationHosting.CrossDomain;
using CyviRel.ExternalConnectorHost.GroundLink.GrpcRemoting;
using CyviRel.ExternalConnectorHost.UiDashboards.Components.InputPrompt;
using CyviRel.Extensibility.Applications;
using CyviRel.Extensibility.ExternalObjectTypes;
using CyviRel.Extensibility.ExternalRepositories;
using CyviRel.Extensibility.GroundLink;
using CyviRel.GroundLink;
using CyviRel.VAF.Configuration;
using CyviRel.VAF.Configuration.Domain;
using CyviRel.VAF.Configuration.Domain.ClientDirective;
using CyviRel.VAF.Configuration.Interfaces.Domain;
using CyviRel.VAF.Configuration.JsonAdaptation;
using CyviRelAPI;
using Newtonsoft.Json;
using Newtonsoft.Json.Linq;


namespace CyviRel.ExternalConnectorHost.GroundLink.GroundAgent
{
    /// <summary>
    /// Wrapper class for the actual application extensions, hosted and networked by GroundLink.
    /// </summary>
    public class GroundApplicationWrapper
        : ApplicationBase
        , ILicensedApplication
        , IGroundApplicationV1
        , IService
        , IApplicationExtensionService
    {
        public string Name
        {
            get
            {
                return "GroundApplicationWrapper";
            }
        }
        /// <summary>
        /// Delegates to LocalAppContext, so it only has a value after Initialize or Reinitialize
        /// has stored the context.
        /// </summary>
        public Guid Guid
        {
            get
            {
                return this.LocalAppContext.Guid;
            }
        }

        /// <summary>
        /// The extensionType argument is not inspected, so the same single-entry list describing
        /// the connector status view is returned for every requested type.
        /// </summary>
        public IEnumerable<ExtensionInfo> GetExtensionInfos( string extensionType )
        {
            return new List<ExtensionInfo>
                {
                    new ExtensionInfo("CyviRel.ExternalConnectorHost.GroundLink.GroundLinkStatusInfo", null, "Connector Status", "GroundLink Connector Status", "MF_GL_STATUS")
                };
        }

        /// <summary>
        /// Copies the remoting client's last error and its connect and disconnect times into the
        /// shared ConnectorInfo before returning it, so the status view reflects the client at the
        /// moment of the request. Any other extension type yields null.
        /// </summary>
        public ApplicationExtension GetExtension( string extensionType, string instanceId, object configuration )
        {
            if( extensionType != "CyviRel.ExternalConnectorHost.GroundLink.GroundLinkStatusInfo" )
                return null;

            this.ConnectorInfo.LastConnectionError = this.remotingClient.LastError;
            this.ConnectorInfo.TimeOfConnectTry    = this.remotingClient.TimeOfConnectTry;
            this.ConnectorInfo.TimeOfDisconnect    = this.remotingClient.TimeOfDisconnect;

            return this.ConnectorInfo;
        }

        /// <summary>
        /// The app path ends in an Extensions folder, and the cached file is placed one level above
        /// it. Example: "C:\Apps\X\Extensions\" has its trailing slash stripped by the first
        /// GetDirectoryName, giving "C:\Apps\X\Extensions". The second call gives "C:\Apps\X", and
        /// the result is "C:\Apps\X\cloud.Extensibility.dll". Without the first step, the second
        /// call would only remove the slash and the file would land inside Extensions.
        /// </summary>
        public string GetCachePathForFile(FileDownloadInfo fdi)
        {
            var libpath = LocalAppContext.Path;
            if (libpath.EndsWith("\\"))
                libpath = Path.GetDirectoryName(libpath); //remove trailing '\'
            libpath = Path.GetDirectoryName(libpath); // get the vault app 'dir' without the Extensions part
            return Path.Combine(libpath,GetCachedFileName(fdi));
        }

        /// <summary>
        /// Only FileDownloadInfo.Extensibility has a mapping here. Any other value throws
        /// ArgumentOutOfRangeException.
        /// </summary>
        public static string GetRealFileName(FileDownloadInfo fdi )
        {
            if (fdi == FileDownloadInfo.Extensibility)
                return "CyviRel.Extensibility.dll";

            throw new ArgumentOutOfRangeException("fdi");
        }

        /// <summary>
        /// Maps to a different name from GetRealFileName, so the downloaded copy is kept under its
        /// own cached file name. Unknown values throw in the same way.
        /// </summary>
        public static string GetCachedFileName(FileDownloadInfo fdi)
        {
            if (fdi == FileDownloadInfo.Extensibility)
                return "cloud.Extensibility.dll";

            throw new ArgumentOutOfRangeException("fdi");
        }

        /// <summary>
        /// A single status object created once and never replaced. The status extension, SetStatus,
        /// SetStagedConfiguration and connection tracking all change it in place.
        /// </summary>
        private GroundLinkStatusInfo ConnectorInfo { get; }= new GroundLinkStatusInfo();
        
        /// <summary>
        /// Replaced on every Initialize and Reinitialize through LoadSettings.
        /// </summary>
        public GroundAgentSettings Settings { get; private set; }

        /// <summary>
        /// This app's ApplicationContext as received when Initialized /Reinitialized.
        /// </summary>
        public IApplicationContext LocalAppContext { get; private set; }

        /// <summary>
        /// Only usable once LocalAppContext has been set by Initialize or Reinitialize.
        /// </summary>
        public CyviRelAPI.Vault PermanentVault => LocalAppContext.PermanentVault;

        internal GroundLinkLogger Logger { get; private set; }
        /// <summary>
        /// Required by the constructor. It creates both the local app instance and each remote app
        /// instance.
        /// </summary>
        private readonly GroundApplicationFactory appFactory;

        /// <summary>
        /// Loads settings from the vault and validates them in LoadSettings.
        /// </summary>
        private SettingsHelper<GroundAgentSettings> settingsHelper;

        /// <summary>
        /// Remote (= in cloud) counterpart application context.
        /// </summary>
        private VaultApplicationInfo remoteAppContext;

        /// <summary>
        /// Holds the wrapped server access from the latest InitializeRemoteRepositoryServices call.
        /// It is set to null on disconnect, Uninitialize and PrepareToStop.
        /// </summary>
        private RemoteRef<IServerAccess> remoteServerAccessHandle;
        /// <summary>
        /// Raises the Connected and Disconnected events handled below. It is started and stopped by
        /// Initialize, Reinitialize, Reconnect, Uninitialize and PrepareToStop.
        /// </summary>
        private GroundLinkRemotingClient remotingClient;

        /// <summary>
        /// Result of settingsHelper.IsValid from the latest LoadSettings. It is one of the three
        /// conditions checked in ConnectionAllowed.
        /// </summary>
        private bool settingsValid;
        /// <summary>
        /// Snapshot of Settings.CloudVault, taken through Clone after Initialize and after each
        /// Reinitialize. ServerShouldStopOnReinitialization compares it with the freshly loaded
        /// settings to detect significant changes.
        /// </summary>
        private CyviRelConnectionConfiguration cloudVaultSettings;

        /// <summary>
        /// Set by ResolveSupported. Initialize forces it to false if creating or checking the local
        /// app throws. It is not re-evaluated on Reinitialize.
        /// </summary>
        public bool Supported { get; private set; }
        /// <summary>
        /// The local application instance, created once in Initialize from the local context.
        /// </summary>
        public ApplicationBase LocalApp { get; private set; }

        /// <summary>
        /// Created on each InitializeRemoteRepositoryServices call. It is null whenever no
        /// cloud-side initialization is active.
        /// </summary>
        public ApplicationBase RemoteApp { get; private set; }


        /// <summary>
        /// Only appFactory is mandatory. The settings helper, logger and remoting client fall back
        /// to new default instances when null, and a default remoting client is built with the same
        /// logger.
        /// </summary>
        public GroundApplicationWrapper(GroundApplicationFactory appFactory,
            SettingsHelper<GroundAgentSettings> settingsHelper = null,
            GroundLinkRemotingClient remotingClient = null,
            GroundLinkLogger logger = null)
        {
            if (appFactory == null) throw new ArgumentNullException("appFactory");
            this.appFactory = appFactory;
            this.settingsHelper = settingsHelper ?? new GroundAgentSettingsHelper();

            this.Logger = logger ?? new GroundLinkLogger();
            this.remotingClient = remotingClient ?? new GroundLinkRemotingClient(this.Logger);
        }

        /// <summary>
        /// Collects every reason the local app cannot be networked. The license status must be OK
        /// or Valid. The app must implement IAlternateVaultConfigurable and report true for it. At
        /// least one service must be a repository connector or external object type service, and
        /// every such service must implement IServiceCustomCommands. None of those services may
        /// share the app's GUID. An empty list marks the app Supported; otherwise the reasons are
        /// logged and stored with the Incompatible flag.
        /// </summary>
        private void ResolveSupported()
        {
            var unsupportedReasons = new List<string>();
            var licenseError = (string)null;

            // Check applicationLicense
            var appLicStatus = MFApplicationLicenseStatus.MFApplicationLicenseStatusValid;
            // An app that does not implement ILicensedApplication keeps the Valid status, so it
            // passes the license check.
            var licApp = this.LocalApp as ILicensedApplication;
            if (licApp != null)
                appLicStatus = licApp.GetApplicationLicenseStatus(null);

            if (appLicStatus != MFApplicationLicenseStatus.MFApplicationLicenseStatusOK
                && appLicStatus != MFApplicationLicenseStatus.MFApplicationLicenseStatusValid)
            {
                unsupportedReasons.Add(Strings.GroundLink_InvalidAppLicense);
                // licApp cannot be null here, because without it the status stays Valid. Null
                // details become an empty string so that SetStatus, which skips null, still
                // records them.
                licenseError = licApp.GetApplicationLicenseDetails(null) ?? "";
            }

            if (this.LocalApp == null || !(this.LocalApp is IAlternateVaultConfigurable)
                || !(this.LocalApp as IAlternateVaultConfigurable).IsAlternateVaultConfigurable)
            {
                unsupportedReasons.Add(Strings.GroundLink_IAlternateVaultConfigurableNotImplemented);
            }

            // Check Services
            var supportedServices = this.LocalApp.Services
                .Where(s => s != null && (s is IRepositoryConnectorService
                                          || s is IExternalObjectTypeService))
                .ToArray();

            // Example: an app whose only supported service is an IRepositoryConnectorService
            // without IServiceCustomCommands fails the second branch and gets one reason. An app
            // with no matching services gets the "no supported services" reason instead, and the
            // custom-commands check is not reached.
            if (supportedServices.Length < 1)
            {
                unsupportedReasons.Add(Strings.GroundLink_AppHasNoSupportedServices);
            }
            else if (supportedServices.Any(s => !(s is IServiceCustomCommands)))
            {
                // For each supported service, let's have a single set for custom commands
                unsupportedReasons.Add(Strings.GroundLink_IServiceCustomCommandsNotImplemented);
            }

            // Check GUID
            if (supportedServices.Any(s => s.Guid == LocalAppContext.Guid))
            {
                // Having same guid would cause the remote application being serverside to pick up 
                // local services instead of remote. (Because Extensibility-framework would search
                // for a service with that specific guid and think this application had such a service.
                // That, of course, would not be true.)
                unsupportedReasons.Add(Strings.GroundLink_ServerGuidSameAsAppGuid);
            }


            // When every check passes, the flags and errors already in ConnectorInfo are left as
            // they are.
            if (unsupportedReasons.Count == 0)
            {
                this.Supported = true;
            }
            else
            {
                this.Supported = false;

                // The header goes first, so the log reads it followed by the reasons, each on its
                // own line prefixed by " - ". Example: two reasons give "header\n - A\n - B". The
                // same list, header included, becomes ConnectorInfo.Errors.
                unsupportedReasons.Insert(0, Strings.GroundLink_AppNotSupported);
                Logger.Warn(string.Join(Environment.NewLine + " - ", unsupportedReasons));
                SetStatus(GroundLinkStatusFlags.Incompatible, true, unsupportedReasons, licenseError);
            }
        }

        /// <summary>
        /// Builds the descriptor sent to the cloud agent on registration and on disconnect notices.
        /// The vault GUID is parsed from its string form, so an unparsable value throws
        /// FormatException.
        /// </summary>
        public RemoteApplicationInfo GetInfo()
        {
            return new RemoteApplicationInfo
            {
                VaultGuid = Guid.Parse(LocalAppContext.PermanentVault.GetGUID()),
                VaultName = LocalAppContext.PermanentVault.Name,
                ApplicationGuid = LocalAppContext.Guid,
                ApplicationName = LocalAppContext.Name,
                ConnectionSettings = this.Settings.GetConnectionSettings(),
                RemotingId = new RemotingServicesOperations().GetServerIdentity()
            };
        }

        /// <summary>
        /// Returns the current UTC time formatted with the current culture's default DateTime
        /// format.
        /// </summary>
        public string Ping()
        {
            return DateTime.UtcNow.ToString();
        }

        /// <summary>
        /// Called by the cloud side with its operation context and server access. It creates the
        /// remote app, checks that app's license (logging only), records the transaction vault in
        /// the status, then builds one RemoteServiceInfo for each repository connector service.
        /// Each descriptor gets its stored domain definition attached, and each of its connections
        /// is recorded in ConnectorInfo. Any exception is logged and rethrown to the caller.
        /// </summary>
        public Dictionary<RemoteServiceInfo, IRepositoryConnectorService> InitializeRemoteRepositoryServices( IOperationContext operationContext, IServerAccess serverAccess )
        {
            try
            {
                // The server access is kept wrapped in a remote reference for as long as the
                // remote app lives.
                this.remoteServerAccessHandle = RemoteRef.Wrap( serverAccess );
                // The factory fills remoteAppContext through the out parameter;
                // UninitializeRemoteApp needs it later.
                this.RemoteApp = this.appFactory.CreateAndInitializeRemoteApplication( this.LocalAppContext, operationContext, serverAccess, out this.remoteAppContext );

                // Check applicationLicense
                var remoteAppLicStatus = MFApplicationLicenseStatus.MFApplicationLicenseStatusValid;
                var remoteLicError = string.Empty;

                // A remote app without licensing keeps the Valid status and an empty error text.
                if (this.RemoteApp is ILicensedApplication remoteLicApp)
                {
                    remoteAppLicStatus = remoteLicApp.GetApplicationLicenseStatus(null);
                    remoteLicError = remoteLicApp.GetApplicationLicenseDetails(null);
                }

                ConnectorInfo.VaultName = operationContext.TransactionVault.Name;
                ConnectorInfo.VaultGuid = operationContext.TransactionVault.GetGUID();

                // An invalid remote license does not stop initialization. The error is only stored
                // in the status and logged as a warning.
                if (remoteAppLicStatus != MFApplicationLicenseStatus.MFApplicationLicenseStatusOK
                    && remoteAppLicStatus != MFApplicationLicenseStatus.MFApplicationLicenseStatusValid)
                {
                    ConnectorInfo.RemoteLicenseError = remoteLicError;
                    Logger.Warn(string.Format(Strings.GroundLink_InvalidAppLicenseRemote, remoteAppLicStatus, remoteLicError));
                }

                // Read once before the loop and then used to look up each service's default domain
                // definition key.
                var nvs = this.PermanentVault.NamedValueStorageOperations.GetNamedValues(MFNamedValueType.MFNamedValueTypeNoncontentVaultRelated, ConfigurationDomain.DefaultNamespaces.ConnectorDomains);

                var result = new Dictionary<RemoteServiceInfo, IRepositoryConnectorService>();
                // The connection list is cleared once, so with several connector services the
                // dashboard lists the connections of them all.
                ConnectorInfo.Connections.Clear();
                // Services that are not repository connectors, such as external object type
                // services, are skipped and do not appear in the result.
                foreach( var service in this.RemoteApp.Services )
                {
                    if( service is IRepositoryConnectorService rcs )
                    {
                        var si = this.GetRemoteServiceInfo( operationContext, this.LocalAppContext, rcs );
                        // Maps each descriptor to the live connector service so that the caller
                        // can route calls to it.
                        result[si] = rcs;

                        // Set the Domain definition stored inside vault.
                        var sikey = si.GetDefaultDomainDefinitionKey();
                        // DomainDefinition is only set when a value is stored under the key. The
                        // value is read with an as-cast, so a non-string value yields null.
                        if (nvs.Contains(sikey))
                            si.DomainDefinition = nvs.Value[sikey] as string;

                        //Connections
                        foreach (var connection in si.Connections)
                        {
                            // Item1 is the JSON written by GetRemoteServiceInfo, parsed back here
                            // to read the connection Id and Name.
                            var connInfo = JObject.Parse(connection.Item1).ToObject<RemoteConnectionInfo>();

                            // A connection that failed to be created has a null Item2, so it is
                            // recorded as unable to open sessions.
                            var canOpen = connection.Item2?.CanOpenSessions ?? false;
                            var hasConf = false;
                            // True when non-empty staged configuration exists for this service and
                            // connection id.
                            hasConf = GetStagedConfiguration(service, connInfo.Id, out var _);

                            ConnectorInfo.SetConnection(connInfo.Id, connInfo.Name, canOpen, hasConf);
                        }

                        // Set once for each connector service. An app with no connector services
                        // leaves the Connected flag as it was.
                        SetStatus(GroundLinkStatusFlags.Connected);
                    }
                }

                return result;
            }
            catch( Exception e )
            {
                this.Logger.Error( Strings.GroundLink_InitializeRemoteAppFailed, e );
                throw;
            }
        }

        /// <summary>
        /// Fills the descriptor from the app context and the service, then creates a connection for
        /// each id the service reports, passing true to the id query. If creating a connection
        /// throws, the error is logged and a placeholder entry with a null connection is added, so
        /// every id still appears in the list.
        /// </summary>
        private RemoteServiceInfo GetRemoteServiceInfo( IOperationContext operationContext, IApplicationContext appContext, IRepositoryConnectorService service )
        {
            var result = new RemoteServiceInfo
            {
                VaultGuid = Guid.Parse( appContext.PermanentVault.GetGUID() ),
                VaultName = appContext.PermanentVault.Name,
                ApplicationGuid = appContext.Guid,
                ApplicationName = appContext.Name,
                Version = appContext.ApplicationInfo.Version,
                Description = appContext.ApplicationInfo.Description,
                Publisher = appContext.ApplicationInfo.Publisher,
                Guid = service.Guid,
                Name = service.Name,
                Connections = new List<Tuple<string, IRepositoryConnection>>(),
            };
            foreach( var id in service.GetRepositoryConnectionIds( operationContext, true ) )
            {
                try
                {
                    var connection = service.CreateRepositoryConnection( operationContext, id );
                    var connectionInfo = JsonConvert.SerializeObject( this.GetRemoteConnectionInfo( result, id, connection ) );
                    result.Connections.Add( new Tuple<string, IRepositoryConnection>( connectionInfo, connection ) );
                }
                catch( Exception e )
                {
                    Logger?.Error( Strings.GroundLink_ConnectionCreationFailed, e );
                    var connectionInfo = JsonConvert.SerializeObject( this.GetRemoteConnectionInfo( result, id, null ) );
                    result.Connections.Add( new Tuple<string, IRepositoryConnection>( connectionInfo, null ) );
                }
            }
            return result;
        }

        /// <summary>
        /// Serialized to JSON by the caller. A null connection gets an empty declaration and a
        /// ConnectionInfo with empty strings, so the JSON keeps the same fields in both cases.
        /// </summary>
        private RemoteConnectionInfo GetRemoteConnectionInfo( RemoteServiceInfo serviceInfo, string id, IRepositoryConnection connection )
        {
            SerializableRepositoryConnectorDeclaration declaration;
            ConnectionInfo connectionInfo;
            if( connection != null )
            {
                declaration = new SerializableRepositoryConnectorDeclaration( connection.Declaration );
                connectionInfo = connection.GetConnectionInfo();
            }
            else
            {
                declaration = new SerializableRepositoryConnectorDeclaration();
                connectionInfo = new ConnectionInfo( string.Empty, string.Empty );
            }
            return new RemoteConnectionInfo
            {
                VaultGuid = serviceInfo.VaultGuid,
                ApplicationGuid = serviceInfo.ApplicationGuid,
                ServiceGuid = serviceInfo.Guid,
                Id = id,
                Declaration = declaration,
                ConnectionInfo = connectionInfo
            };
        }

        /// <summary>
        /// Tears the remote app down, then schedules a reconnect after a fixed 10000 ms (10
        /// seconds).
        /// </summary>
        public void Disconnect()
        {
            Logger?.Info( Strings.GroundLink_VaultDisconnecting );
            this.UninitializeRemoteApp();
            this.Reconnect( 10000 );
        }

        /// <summary>
        /// Tries to uninitialize the app on remote, if it was initialized.
        /// </summary>
        private void UninitializeRemoteApp()
        {
            // Nothing is torn down when no remote app exists, but the fields below are still
            // reset.
            if( this.RemoteApp != null )
            {
                try
                {
                    // The remote app is stopped within an operation context whose transaction
                    // vault is the remote app context's vault.
                    OperationContext opContext= new OperationContext()
                    {
                        TransactionVault = remoteAppContext.PermanentVault,
                    };


                    // FYI: While it is tempting to call IApplicationExitHandling.ApplicationExiting here, don't do that, because that would also call "PrepareToStop"
                    this.RemoteApp.PrepareToStop(opContext, remoteAppContext );
                    // Uninitialize runs after PrepareToStop. A failure in either is logged as a
                    // warning and swallowed.
                    this.RemoteApp.Uninitialize(  opContext, this.remoteAppContext );
                }
                catch( Exception e )
                {
                    Logger?.Warn( Strings.GroundLink_AppUnintializationFailed, e );
                }
            }
            // Cleared even when teardown threw, so a later call finds no remote app and only
            // reassigns null.
            this.RemoteApp        = null;
            this.remoteAppContext = null;
        }

        /// <summary>
        /// Clears the Connected flag at once and returns immediately. On the thread pool it stops
        /// the remoting client, waits delayMs, then calls Reinitialize with a null operation
        /// context and the current LocalAppContext. Reinitialize restarts the client if
        /// ConnectionAllowed holds. Exceptions from this chain are not seen by the caller.
        /// </summary>
        public void Reconnect( int delayMs )
        {
            SetStatus(GroundLinkStatusFlags.Connected, false);

            Task.Run( () =>
            {
                this.remotingClient.Stop();
            } ).ContinueWith( t =>
            {
                return Task.Delay( delayMs ).ContinueWith( d =>
                {
                    this.Reinitialize( null, this.LocalAppContext );
                } );
            } );
        }

        /// <summary>
        /// Both a missing and an empty "password" field return null, so callers treat them alike as
        /// "no password supplied".
        /// </summary>
        private string Password(JObject input)
        {
            var pw = input.Value<string>("password");
            if (string.IsNullOrEmpty(pw))
                return null;
            return pw;
        }

        /// <summary>
        /// The access check comes first, so an unauthorized call throws before any staging or
        /// forwarding happens. Pre-handlers may answer the call completely; otherwise the target
        /// runs it and the post-handlers adjust its output. Example: "GetCommands" is not
        /// pre-handled, so the target's command list is returned with the GroundLink commands
        /// appended.
        /// </summary>
        public string ExecuteExtensionMethodWithAccessCheck(IOperationContext operationContext, IExtensionMethodTarget target, string instance, string method, string input)
        {
            // Resolve access rights and throw exception to revert events.
            if (!target.CheckExtensionMethodAccess(operationContext, instance, method))
                throw new UnauthorizedAccessException(string.Format(ErrorStrings.NoAdminRights, ((IService)target).Name, method));

            var output = PreHandlersForExecuteExtensionMethod(operationContext, target, instance, method, input, out var handled);
            if (handled)
                return output;

            ////
            // Standard execution
            //
            output = target.ExecuteExtensionMethod(operationContext, instance, method, input);

            // Post handlers
            output = PostHandlersForExecuteExtensionMethod(target, instance, method, output);
            return output;
        }


        /// <summary>
        /// Dispatches on the method name. Empty input is parsed as "{}". If no branch handles the
        /// call, handled stays false, the output stays an empty string, and the caller runs the
        /// standard path.
        /// </summary>
        internal string PreHandlersForExecuteExtensionMethod(IOperationContext operationContext, IExtensionMethodTarget target, string instance, string method, string input, out bool handled)
        {
            string output = string.Empty;
            handled = false;

            IService targetService = (IService)target;
            var inputJson = JObject.Parse(string.IsNullOrEmpty(input) ? "{}" : input);

            // When staged text exists, the dashboard receives the pending configuration instead of
            // the applied one. Without staged text the call falls through to the target.
            if (method== "GetConfiguration")
            {
                // Check if we have a staged conf just locally, as this is a requirement for the Apply button being shown.
                if (GetStagedConfiguration(targetService, instance, out output))
                    handled = true;
            }
            else if (method == "SaveConfiguration" && Password(inputJson) == null)
            {
                // A SaveConfiguration without a password is staged rather than saved. It is first
                // validated by the target's ValidateConfiguration with the same input. A
                // SaveConfiguration that carries a password skips this branch and reaches the
                // target directly.
                var validationResult = target.ExecuteExtensionMethod(operationContext, instance, "ValidateConfiguration", input);
                // An empty validation result counts as no findings.
                var findings = JArray.Parse(string.IsNullOrEmpty(validationResult) ? "[]" : validationResult);
                // Findings are matched against the JSON string forms of the Error and Exception
                // enum values. Warnings and other types do not block staging.
                var errorTypeStr = JToken.FromObject(ValidationFindingType.Error).ToString();
                var exceptionTypeStr = JToken.FromObject(ValidationFindingType.Exception).ToString();
                var firstError    = findings.FirstOrDefault(el => el.Value<string>("type") == errorTypeStr|| el.Value<string>("type") == exceptionTypeStr);

                // Any Error or Exception finding throws before anything is staged.
                if (firstError != null)
                    throw new ApplicationException(ErrorStrings.GroundLink_ValidationErrors);


                // Only the "text" field of the input is stored as the staged configuration.
                SetStagedConfiguration(targetService, instance, inputJson.Value<string>("text"));

                // Update dashboard status
                output = CommandUpdate(target, instance);
                // The response holds refreshed commands, so the Apply and Discard entries reflect
                // the new staging.
                handled = true;
            }
            else if( method == "GroundDiscard" )
            {
                // Remove everything staged locally

                SetStagedConfiguration(targetService, instance, string.Empty);
                // Built after staging is cleared, so Apply loses its menu locations and Discard is
                // left out.
                var response = this.CommandUpdateResponse(target, instance);

                // Re-load configuration data
                var configData = target.ExecuteExtensionMethod(operationContext, instance, "GetConfiguration", input);

                // Reloads the target's own configuration, so the dashboard shows the applied
                // version again.
                response.Directives.Add(new CyviRel.VAF.Configuration.Domain.ClientDirective.LoadConfiguration { Configuration = configData });

                output = JObject.FromObject(response).ToString();

                handled = true;
            }
            else if( method == "GroundApply" )
            {
                // GroundApply is always handled here, including when the password is missing or
                // wrong.
                output = PreExecuteGroundApply(operationContext, target, instance, inputJson);

                // Update dashboard status
                handled = true;
            }
            else if (method== "RemoveConfiguration")
            {
                // The first call without a password shows a prompt whose OK button calls
                // RemoveConfiguration again with the password. A wrong password shows a message.
                // The correct password clears staging and then forwards the call to the target.
                if (Password(inputJson) == null)
                {
                    output = PasswordQueryCommandResponse(targetService, instance, "RemoveConfiguration");
                }
                else if (Settings.ConfigurationPassword != Password(inputJson))
                {
                    var errResult = new ConfigurationDomainCommandResponse
                    {
                        Directives =
                        {
                            new ShowMessage { Message = Strings.GroundLink_IncorrectPassword }
                        }
                    };
                    output = JObject.FromObject(errResult).ToString();
                }
                else
                {
                    SetStagedConfiguration(targetService, instance, string.Empty);
                    output = target.ExecuteExtensionMethod(operationContext, instance, "RemoveConfiguration", input);
                }

                handled = true;
            }

            return output;
        }

        /// <summary>
        /// Checks run in order: nothing staged shows a message; no password shows the prompt; a
        /// wrong password shows a message. Otherwise the staged text is saved through the target,
        /// the refreshed commands and a LoadConfiguration directive are appended to the target's
        /// response, and staging is cleared.
        /// </summary>
        internal string PreExecuteGroundApply( IOperationContext operationContext, IExtensionMethodTarget target, string instance, JObject inputJson )
        {
            IService targetService = (IService) target;

            // Check if we have any local (= staged) data.
            string confData;
            // The staged text is read first, so a missing password does not matter when there is
            // nothing to apply.
            if (!GetStagedConfiguration(targetService, instance, out confData))
            {
                var errResult = new ConfigurationDomainCommandResponse
                {
                    Directives =
                    {
                        new ShowMessage { Message = Strings.GroundLink_NothingToApply }
                    }
                };
                return JObject.FromObject(errResult).ToString();
            }

            if (Password(inputJson) == null)
            {
                return PasswordQueryCommandResponse(targetService, instance, "GroundApply");
            }
            else if (Settings.ConfigurationPassword != Password(inputJson))
            {
                var errResult = new ConfigurationDomainCommandResponse
                {
                    Directives =
                    {
                        new ShowMessage { Message = Strings.GroundLink_IncorrectPassword }
                    }
                };
                return JObject.FromObject(errResult).ToString();
            }

            // The input sent on keeps its password field, and its text is replaced by the staged
            // data.
            inputJson["text"]= confData;
            // Called on the target directly rather than through the pre-handlers, so this save is
            // not staged again.
            var output = target.ExecuteExtensionMethod(operationContext, instance, "SaveConfiguration", inputJson.ToString());

            // Stage conf data visible to dashboard.
            var response = this.CommandUpdateResponse(target, instance);
            // Marks the loaded configuration as not dirty, since it has just been saved.
            response.Directives.Add(new LoadConfiguration { Configuration = confData, IsDirty = false });

            // Move directives to actual result that we yield.
            var postApply = JObject.Parse(string.IsNullOrEmpty(output) ? "{}" : output);
            JToken postDirectives;
            if (!postApply.TryGetValue("directives", out postDirectives))
            {
                postDirectives = new JArray();
                postApply.Add("directives", postDirectives);
            }

            foreach (var d in response.Directives)
            {
                (postDirectives as JArray).Add(JToken.FromObject(d));
            }

            // Staging is cleared only after the save returned without throwing. A throwing save
            // leaves the staged text in place.
            SetStagedConfiguration(targetService, instance, string.Empty);
            return postApply.ToString();
        }

        /// <summary>
        /// For "GetCommands", the GroundLink commands are appended to the target's list. For
        /// "ValidateConfiguration" with staged text, a Warning finding is appended so the dashboard
        /// reports unapplied changes. Other methods pass through unchanged.
        /// </summary>
        internal string PostHandlersForExecuteExtensionMethod(IExtensionMethodTarget target, string instance, string method, string output)
        {
            var service = (IService) target;
            if (method == "GetCommands")
            {
                output = AddGroundLinkCommands(service, instance, output);
            }
            else if (method== "ValidateConfiguration")
            {
                string conf;
                if (GetStagedConfiguration(service, instance, out conf))
                {
                    // An empty output is treated as an empty findings array. The result is written
                    // back without formatting.
                    var issues = JArray.Parse(string.IsNullOrEmpty(output) ? "[]" : output);
                    var issueFinding = new ValidationFinding(ValidationFindingType.Warning,
                                "",
                                Strings.GroundLink_IssueReference,
                                Strings.GroundLink_IssueCategory,
                                Strings.GroundLink_StagedConfigurationIssue
                            );

                    issues.Add(JObject.FromObject(issueFinding));
                    output = issues.ToString(Formatting.None);
                }
            }
            return output;
        }

        /// <summary>
        /// JSON string form of the response built by CommandUpdateResponse.
        /// </summary>
        private string CommandUpdate(IExtensionMethodTarget target, string instance)
        {
            return JObject.FromObject(CommandUpdateResponse(target, instance)).ToString();
        }

        /// <summary>
        /// Takes the service's own sub-domain commands, which must come back as a
        /// List&lt;object&gt; of IConfigurationDomainCommand, and appends the GroundLink commands.
        /// Both are wrapped in an UpdateCommands directive followed by RefreshDashboard.
        /// </summary>
        private ConfigurationDomainCommandResponse CommandUpdateResponse( IExtensionMethodTarget target, string instance )
        {
            // Re-use service' commands
            var currentCmds = ((target as IServiceCustomCommands).GetServiceSubDomainCommandsAsObjects(instance) as List<object>).Cast<IConfigurationDomainCommand>().ToList();
            this.AddGroundLinkCommands(target as IService, instance, ref currentCmds);

            return new ConfigurationDomainCommandResponse
            {
                Directives =
                {
                    new UpdateCommands   { Commands = currentCmds },
                    new RefreshDashboard()
                }
            };
        }



        /// <summary>
        /// Gets the locally staged configuration, if set.
        /// </summary>
        private bool GetStagedConfiguration(IService service, string instance, out string configuration)
        {
            // Reads the vault-specific named value "staging" in the namespace built by
            // GetNamespace. A missing or empty value reports false.
            var storage = new ConfigurationStorageInVault(MFNamedValueType.MFNamedValueTypeVaultSpecific, null);

            storage.ReadConfigurationData(PermanentVault, GetNamespace(service.Guid, instance), "staging", out configuration);
            return !string.IsNullOrEmpty(configuration);
        }

        private void SetStagedConfiguration(IService service, string instance, string configuration)
        {
            // Writing an empty string is how staging is cleared. The connection's
            // has-configuration state in ConnectorInfo is updated to match.
            var storage = new ConfigurationStorageInVault(MFNamedValueType.MFNamedValueTypeVaultSpecific, null);

            storage.SaveConfigurationData(PermanentVault, GetNamespace(service.Guid, instance), configuration, "staging");
            this.ConnectorInfo.SetConnection(instance, null, null, !string.IsNullOrEmpty(configuration));
            // With default arguments SetStatus changes no flags; it only ensures that the status
            // identity is filled.
            SetStatus();

        }

        /// <summary>
        /// Determine the vault namespace based on app, service and instance.
        /// This is intended to be a mechanism similar to ConfigurationStorage to keep nvs specific to connection.
        /// </summary>
        private string GetNamespace(Guid serviceGuid, string instance)
        {
            // Uses the "N" GUID format of 32 hex digits without hyphens. Example: app GUID
            // 11111111-1111-1111-1111-111111111111, service GUID
            // 22222222-2222-2222-2222-222222222222 and instance "conn1" give
            // "11111111111111111111111111111111.22222222222222222222222222222222.conn1".
            return LocalAppContext.Guid.ToString("N") + "." + serviceGuid.ToString("N") + "." + instance;
        }

        /// <summary>
        /// Loads the embedded HTML prompt template and injects the dialog options as JSON. The
        /// result is returned as a ShowModalDashboard directive. The OK button calls the same
        /// method on the same service and instance again, and the value typed into the input named
        /// "password" becomes the field that Password() reads.
        /// </summary>
        protected virtual string PasswordQueryCommandResponse(IService service, string instance, string method)
        {
            // Load raw template.
            var thisAssembly = System.Reflection.Assembly.GetExecutingAssembly();
            var promptHtml = string.Empty;
            var resourceName = $"CyviRel.ExternalConnectorHost.UIDashboards.InputPrompt.html";
            // If the resource is missing, GetManifestResourceStream returns null and the
            // StreamReader constructor throws.
            using (var reader = new StreamReader( thisAssembly.GetManifestResourceStream( resourceName ) ))
            {
                promptHtml = reader.ReadToEnd();
            }

            // The placeholder is matched together with its surrounding quotes, so the quoted
            // string in the template is replaced by a JSON object.
            promptHtml = promptHtml.Replace("\"%SRCDATA%\"", JsonConvert.SerializeObject(new InputPromptOptions
            {
                Title = Strings.GroundLink_PasswordDialogCaption,
                Dimensions = new Size(350, 135),
                Resizable = false,
                Message = Strings.GroundLink_PasswordDialogMessage,
                Input = new Input
                {
                    Name= "password",
                    Placeholder= "",
                    Password= true,
                    Focus=true
                },
                Buttons = new List<Button>
                {
                    new Button
                    {
                        // Also named as DefaultButtonId below.
                        Id = "btn-ok",
                        Label = Strings.GroundLink_PasswordDialogOkButtonLabel,
                        ExtensionMethod = this.CreateConfigurationDomainCommand(service.Guid, instance, method).ExtensionMethod,
                    },
                    new Button
                    {
                        Id = "btn-cancel",
                        Label = Strings.GroundLink_PasswordDialogCancelButtonLabel,
                    }
                },
                DefaultButtonId = "btn-ok"
            }));
            var passwordReqResponse = new ConfigurationDomainCommandResponse
            {
                Directives =
                {
                    new ShowModalDashboard
                    {
                        Content = promptHtml
                    }
                }
            };
            return JsonConvert.SerializeObject(passwordReqResponse);
        }

        /// <summary>
        /// Builds a command whose ID equals the method name. It calls this app's given service and
        /// instance through the Read slot of an extended vault extension method source.
        /// </summary>
        private IConfigurationDomainCommand CreateConfigurationDomainCommand(Guid serviceGuid, string instance, string cmdId)
        {
            var method = new ExtendedVaultExtensionMethodCall
            {
                ApplicationGuid = LocalAppContext.Guid.ToString(),
                Service = serviceGuid.ToString(),
                Instance = instance,
                Method = cmdId,
            };

            var definition = new MethodSourceDefinition(
                                new ExtendedVaultExtensionMethodSource
                                {
                                    Read = method
                                });

            return new ConfigurationDomainCommand
            {
                ID= cmdId,
                ExtensionMethod = definition,
            };
        }

        /// <summary>
        /// With no instance nothing is added. For an instance, Apply is always added. When staged
        /// text exists, Apply appears in the domain menu, the configuration menu and the button
        /// bar, and Discard is added as well. Without staged text, Apply only keeps its button bar
        /// location.
        /// </summary>
        private void AddGroundLinkCommands(IService service, string instance, ref List<IConfigurationDomainCommand> commands)
        {
            if (string.IsNullOrEmpty(instance))
                return;

            string confData;
            bool hasConfiguration = GetStagedConfiguration(service, instance, out confData);

            var applicationGuid = LocalAppContext.Guid.ToString();
            var serviceGuid = service.Guid.ToString();

            var applyMethod = new ExtendedVaultExtensionMethodSource
            {
                Read = new ExtendedVaultExtensionMethodCall
                {
                    ApplicationGuid = applicationGuid,
                    Service = serviceGuid,
                    Instance = instance,
                    Method = "GroundApply",
                    Input = null,
                }
            };
            var cmdApply = new ConfigurationDomainCommand
            {
                ID = "GroundApply",
                ExtensionMethod = new MethodSourceDefinition(applyMethod),
                DisplayName = Strings.GroundLink_ApplyButtonLabel,
                HelpText = "",
                ConfirmMessage = "",
                Locations = new List<ICommandLocation>
                {
                    new DomainMenuCommandLocation( 31, "disk", true, false ),
                    new ConfigurationMenuCommandLocation( 31, "disk", true, false ),
                    new ButtonBarCommandLocation( 0 ),
                },
            };

            // Removes the first two entries, the domain and configuration menu locations, so this
            // depends on the order of the list above.
            if (!hasConfiguration)
                cmdApply.Locations.RemoveRange(0, 2);

            var discardMethod = new ExtendedVaultExtensionMethodSource
            {
                Read = new ExtendedVaultExtensionMethodCall
                {
                    ApplicationGuid = applicationGuid,
                    Service = serviceGuid,
                    Instance = instance,
                    Method = "GroundDiscard",
                    Input = null,
                }
            };
            var cmdDiscard = new ConfigurationDomainCommand
            {
                ID = "GroundDiscard",
                ExtensionMethod = new MethodSourceDefinition(discardMethod),
                DisplayName = Strings.GroundLink_DiscardStagedConfButtonLabel,
                HelpText = "",
                ConfirmMessage = "",
                Locations = new List<ICommandLocation>
                {
                    new DomainMenuCommandLocation( 30, "arrowreturnthick-1-w", false, false ),
                    new ConfigurationMenuCommandLocation( 30, "arrowreturnthick-1-w", false, false ),
                },
            };


            commands.Add(cmdApply);
            if (hasConfiguration)
                commands.Add(cmdDiscard);
        }

        /// <summary>
        /// The result is parsed as a JSON array only when commands were added. With an empty
        /// instance the original string is returned untouched. Example: instance "conn1", no
        /// staging and result "[]" give a one-element array holding Apply.
        /// </summary>
        private string AddGroundLinkCommands(IService service, string instance, string result)
        {
            var apiCommands = new List<IConfigurationDomainCommand>();
            AddGroundLinkCommands(service, instance, ref apiCommands);

            if (apiCommands.Count > 0)
            {
                var res = JArray.Parse(result);
                foreach (var c in apiCommands)
                {
                    res.Add(JObject.FromObject(c));
                }

                return res.ToString(Formatting.None);
            }
            return result;
        }

        private void OnCloudAgentConnected( object sender, EventArgs args )
        {
            // Only events from this wrapper's own remoting client are accepted.
            if( sender != this.remotingClient )
                throw new InvalidOperationException( "Unknown client." );

            var cloudAgent = this.remotingClient.CloudAgent;

            try
            {
                // Registers this app with the cloud agent, wrapped in a GroundApplication. The
                // system users returned by the agent are stored in CallContext.SystemUsers.
                CallContext.SystemUsers = cloudAgent.RegisterGroundApplication(GetInfo(),
                    new GroundApplication(this));
                SetStatus(GroundLinkStatusFlags.Connected);
            }
            catch (Exception e)
            {
                Logger?.Error(Strings.GroundLink_AppRegistrationFailed, e);
                // Example: ReconnectIntervalSeconds 30 schedules a reconnect after 30000 ms. The
                // download check below still runs after a failed registration.
                this.Reconnect(this.Settings.Channel.ReconnectIntervalSeconds*1000);
            }

            ExtensibilityDownload(cloudAgent);
        }

        /// <summary>
        /// Checks if download is needed and restarts app
        /// </summary>
        private void ExtensibilityDownload(ICloudAgentV1 cloudAgent)
        {
            var cloudVersion = new Version(cloudAgent.VersionRequest());
            var localVersion = new Version(this.PermanentVault.GetServerVersionOfVault().Display);

            if (cloudVersion <= localVersion)
                return;

            var success = false;

            ////
            // Try to get dll's from cloudAgent
            //
            if (CloudVersionDownload(cloudAgent, cloudVersion, FileDownloadInfo.Extensibility))
                success = true;

            // Stop-start server if any download was success
            if (success)
            {
                Logger?.Info(Strings.GroundLink_FileDownloadSuccessful);
                // A restart is requested only after the file was saved and passed the signature
                // check.
                LocalAppContext.ServerAccess.RequestVaultApplicationRestart();
            }
        }

        /// <summary>
        /// Skips the download when the cached file's version already reaches the cloud version, or
        /// when a recent lock file shows another download is in progress. Otherwise it writes the
        /// lock, downloads, saves and checks the signature. It returns true only when all of that
        /// succeeds, and deletes the lock on every path.
        /// </summary>
        private bool CloudVersionDownload(ICloudAgentV1 cloudAgent, Version cloudVersion, FileDownloadInfo fdi)
        {
            string destFile = GetCachePathForFile(fdi);
            string destInProgress = destFile+ ".lock";
            if (File.Exists(destFile))
            {
                try
                {
                    // A file without a readable version makes the Version constructor throw. That
                    // is caught, and the download goes ahead.
                    Version assemblyVersion = new Version(FileVersionInfo.GetVersionInfo(destFile).FileVersion);
                    if (assemblyVersion >= cloudVersion)
                        return false;
                }
                catch (Exception)
                {
                }
            }

            if (File.Exists(destInProgress))
            {
                // If that's fresh, then can't do anything but wait, otherwise let's try just in case
                try
                {
                    // The lock holds a UTC file time. Example: a lock written 30 seconds ago
                    // returns false, while one written 90 seconds ago is deleted and the download
                    // continues. An unreadable lock is ignored.
                    var timestamp = DateTime.FromFileTimeUtc(long.Parse(File.ReadAllText(destInProgress)));
                    if ((DateTime.UtcNow - timestamp).TotalSeconds > 60)
                        File.Delete(destInProgress);
                    else
                        return false;
                }
                catch (Exception)
                {
                }
            }
            try
            {
                // Written in the same format that the freshness check above parses.
                File.WriteAllText(destInProgress, DateTime.UtcNow.ToFileTimeUtc().ToString());
                Logger?.Info(string.Format(Strings.GroundLink_FileDownloadNeeded, fdi.ToString(), cloudVersion.ToString()));

                var fileContent = cloudAgent.FileDownload(fdi);

                // Empty content returns false, and no file is written.
                if (fileContent.IsEmpty)
                {
                    Logger?.Info(Strings.GroundLink_FileDownloadFailed);
                    return false;
                }

                try
                {
                    File.WriteAllBytes(destFile, fileContent.Content);
                    // On a key mismatch SignatureCheck deletes the file and throws. That is caught
                    // below, so the method returns false.
                    SignatureCheck(destFile);
                    return true;
                }
                catch (Exception e)
                {
                    Logger?.Error(Strings.GroundLink_FileDownloadSaveFailed, e);
                    return false;
                }
            }
            finally
            {
                try
                {
                    // Runs after every path, including the early returns, once the lock has been
                    // written.
                    File.Delete(destInProgress);
                }
                catch(Exception) {}
            }
        }

        /// <summary>
        /// Loads the downloaded assembly in a temporary AppDomain through AssemblyLoader.Tester, so
        /// it is read without being loaded into the current domain, and compares its public key
        /// with the calling assembly's key. A mismatch or any error is logged, the file is deleted
        /// and the exception is rethrown.
        /// </summary>
        private void SignatureCheck(string filename)
        {
            AppDomain tempDomain = null;
            Exception failure = null;
            try
            {
                // Load dll in a new domain and check 
                var myLocation = Assembly.GetAssembly(typeof(AssemblyLoader.Tester)).Location;
                var localDir = Path.GetDirectoryName(myLocation);
                // The temporary domain's base directory is the folder of the assembly containing
                // Tester, so the type can be created there.
                tempDomain = AppDomain.CreateDomain("Tester", null, localDir, "", false);

                // Attached only for the duration of the check and detached in the finally block on
                // every path.
                AppDomain.CurrentDomain.AssemblyResolve += CurrentDomainAssemblyResolve;

                var tester = (AssemblyLoader.Tester)
                    tempDomain.CreateInstanceFromAndUnwrap(myLocation, typeof(AssemblyLoader.Tester).FullName);
                var filePublicKey = tester.LoadPublicKey(filename);

                // The expected key comes from the name of the calling assembly.
                var expectedPublicKey = Assembly.GetCallingAssembly().GetName().GetPublicKey();
                if (!filePublicKey.SequenceEqual(expectedPublicKey))
                    failure = new Exception(ErrorStrings.GroundLink_FileSignatureError);
            }
            catch (Exception e)
            {
                failure = e;
            }
            finally
            {
                // The temporary domain is unloaded even when loading or the comparison threw.
                if (tempDomain != null)
                    AppDomain.Unload(tempDomain);

                AppDomain.CurrentDomain.AssemblyResolve -= CurrentDomainAssemblyResolve;
            }

            if (failure != null)
            {
                Logger?.Error(Strings.GroundLink_RemovingInvalidFile, failure);
                File.Delete(filename);
                throw failure;
            }
        }

        /// <summary>
        /// Resolves a requested assembly by its full name through Assembly.Load.
        /// </summary>
        private Assembly CurrentDomainAssemblyResolve(object sender, ResolveEventArgs args)
        {
            return System.Reflection.Assembly.Load(args.Name);
        }


        /// <summary>
        /// Sets or clears control info, should be called after every status-changing even.
        /// </summary>
        /// <param name="info">Info to set/clear</param>
        /// <param name="set">If true, info flag is added. If false, it is removed</param>
        /// <param name="errors">Set if not-null.</param>
        private void SetStatus(GroundLinkStatusFlags info = GroundLinkStatusFlags.None, bool set=true,
            List<string> errors = null,
            string licenseError = null,
            string remoteLicenseError = null)
        {
            // An empty Guid means the status identity has not been filled yet. The first call
            // copies the GUID and name from LocalAppContext.
            if( this.ConnectorInfo.Guid == Guid.Empty )
            {
                this.ConnectorInfo.Guid = this.LocalAppContext.Guid;
                this.ConnectorInfo.Name = this.LocalAppContext.Name;
            }

            // Example: with flags Created|Connected, SetStatus(Connected, false) leaves Created.
            // None leaves the flags unchanged.
            if (info != GroundLinkStatusFlags.None)
            {
                if (set)
                    this.ConnectorInfo.Flags |= info;
                else
                    this.ConnectorInfo.Flags &= ~info;
            }

            if (errors != null)
            {
                // Replaces the whole error list rather than merging into it. Null arguments leave
                // the stored values as they are.
                this.ConnectorInfo.Errors = errors;
            }

            if (licenseError != null)
            {
                this.ConnectorInfo.LicenseError = licenseError;
            }

            if (remoteLicenseError != null)
            {
                this.ConnectorInfo.RemoteLicenseError = remoteLicenseError;
            }
        }

        /// <summary>
        /// Tears the remote app down, drops the server access handle and clears the Connected flag.
        /// The recorded connection list is kept.
        /// </summary>
        private void OnCloudAgentDisconnected( object sender, EventArgs args )
        {
            this.UninitializeRemoteApp();
            this.remoteServerAccessHandle = null;
            SetStatus(GroundLinkStatusFlags.Connected, false);
        }

        /// <summary>
        /// Removes every named value in the connector domains namespace whose name is not the
        /// GroundAgentApplication.AppGuid. Names that do not parse as GUIDs are removed too.
        /// </summary>
        private void ClearServiceAdminRegistrations()
        {
            var nvsType = MFNamedValueType.MFNamedValueTypeNoncontentVaultRelated;
            var domain = ConfigurationDomain.DefaultNamespaces.ConnectorDomains;

            var nvs = PermanentVault.NamedValueStorageOperations.GetNamedValues(nvsType, domain);
            var nvsToDelete = new StringsClass();
            foreach (string name in nvs.Names)
            {
                if (!Guid.TryParse(name, out Guid guid) || guid != GroundAgentApplication.AppGuid)
                    nvsToDelete.Add(-1, name);
            }

            // RemoveNamedValues is only called when at least one name was collected.
            if (nvsToDelete.Count > 0)
                PermanentVault.NamedValueStorageOperations.RemoveNamedValues(nvsType, domain, nvsToDelete);
        }

        public override void Initialize(IOperationContext operationContext, IApplicationContext applicationContext)
        {
            // Must come first, because SetStatus, the logger headers and PermanentVault all read
            // the context.
            this.LocalAppContext = applicationContext;

            Vault vault = this.LocalAppContext.PermanentVault;
            
            // The first status call also fills the status identity from the context.
            SetStatus(GroundLinkStatusFlags.Created);
            this.Logger.Headers.Add(Strings.GroundLink_LogHeader_GroundAgent);
            this.Logger.Headers.Add(GroundLinkLogger.VaultHeader(vault));
            this.Logger.Headers.Add(GroundLinkLogger.ApplicationHeader(applicationContext));

            this.LoadSettings(vault);
            // Taken before the client starts, so the first Reinitialize compares against the
            // settings in use at startup.
            this.cloudVaultSettings = this.Settings.CloudVault?.Clone();

            try
            {
                // Creating the local app, clearing stale registrations and resolving support share
                // one try, so a failure in any of them marks the app Incompatible with the generic
                // initialization error.
                this.LocalApp = this.appFactory.CreateAndInitializeApplication( operationContext, this.LocalAppContext, null);
                this.ClearServiceAdminRegistrations();
                this.ResolveSupported();
            }
            catch (Exception e)//catches ArgumentException too
            {
                this.Supported = false;
                this.Logger.Error(Strings.GroundLink_AppNotSupported + "\n" + Strings.GroundLink_AppFailedToInitializeOnProxy, e);
                SetStatus(GroundLinkStatusFlags.Incompatible, true, 
                    new List<string> { Strings.GroundLink_DashboardError_InitFailed });
            }

            // Handlers are attached even when the app is unsupported, so a later Reinitialize or
            // Reconnect that starts the client still receives the events. They are attached before
            // Start, so a connect raised by starting is handled.
            this.remotingClient.Connected += this.OnCloudAgentConnected;
            this.remotingClient.Disconnected += this.OnCloudAgentDisconnected;

            if (this.ConnectionAllowed())
            {
                this.remotingClient.Start( this.Settings.Channel );
            }
        }

        /// <summary>
        /// Reloads settings, reinitializes the local app and decides whether the running client
        /// must stop. If it stops, the remote app is torn down, the cloud agent is notified, the
        /// client is stopped and the connections and Connected flag are cleared. Otherwise a
        /// running client receives the updated settings. The client is then started if it is not
        /// running and connecting is allowed, so a change to the channel settings results in a stop
        /// followed by a restart.
        /// </summary>
        public override void Reinitialize(IOperationContext operationContext, IApplicationContext applicationContext)
        {
            this.LocalAppContext = applicationContext;
            Vault vault = this.LocalAppContext.PermanentVault;

            this.LoadSettings(vault);
            // Reconnect passes a null operation context here, and that null is forwarded to the
            // local app.
            this.LocalApp?.Reinitialize(operationContext, applicationContext);

            if (ServerShouldStopOnReinitialization())
            {
                this.UninitializeRemoteApp();
                this.remotingClient.CloudAgent?.Disconnect( GetInfo() );
                this.remotingClient.Stop();
                this.ConnectorInfo.Connections.Clear();
                SetStatus(GroundLinkStatusFlags.Connected, false);
            }
            else if (this.remotingClient.IsRunning)
            {
                this.remotingClient.UpdateSafeSettings(this.Settings.Channel);
            }

            // Must come after ServerShouldStopOnReinitialization, which compares against the
            // previous snapshot.
            this.cloudVaultSettings = Settings.CloudVault?.Clone();

            if (!this.remotingClient.IsRunning && ConnectionAllowed())
            {
                this.remotingClient.Start(this.Settings.Channel);
            }
        }

        /// <summary>
        /// Only a running client can be asked to stop. It stops when connecting is no longer
        /// allowed, when the channel settings differ from the running ones, or when the cloud vault
        /// settings changed significantly. Example: a null snapshot with CloudVault now set returns
        /// true, while both null returns false.
        /// </summary>
        private bool ServerShouldStopOnReinitialization()
        {
            // Stop server connection if it's running and settings have changed in a way that we should disconnect.
            if (remotingClient.IsRunning)
            {
                if (!ConnectionAllowed())
                    return true; // Enabled = False means agent should be allowed to shut down.
                if (!remotingClient.RunningWithSettings(Settings.Channel))
                    return true; // Starting would now mean different channel settings, remote-cloudagent may no longer sync with us

                // If the connection still should be running, let's compare the cloudvault settings, since connection attempts are allowed
                // regardless of whether cloudvault is defined or not.
                if (cloudVaultSettings == null)
                    return Settings.CloudVault != null;

                return !cloudVaultSettings.SignificantPropertiesEqual(Settings.CloudVault);
            }
            return false;
        }

        public override void Uninitialize(IOperationContext operationContext, IApplicationContext applicationContext)
        {
            // The remote app is torn down and the cloud agent told of the disconnect before the
            // client stops.
            this.UninitializeRemoteApp();
            this.remoteServerAccessHandle = null;
            this.remotingClient.CloudAgent?.Disconnect(GetInfo());
            this.remotingClient.Stop();

            // Handlers are detached after Stop so a disconnect raised by stopping still runs
            // OnCloudAgentDisconnected.
            this.remotingClient.Connected -= this.OnCloudAgentConnected;
            this.remotingClient.Disconnected -= this.OnCloudAgentDisconnected;

            // The local app is uninitialized last, after all remote state is gone.
            this.LocalApp?.Uninitialize(operationContext,applicationContext);
        }

        /// <summary>
        /// Exposes only this wrapper as the app's service, so extension method calls reach the
        /// wrapper rather than the local app's services.
        /// </summary>
        public override IEnumerable<IService> Services
        {
            get
            {
                return new IService[] {this};
            }
        }

        public override void PrepareToStop( IOperationContext operationContext, IApplicationContext applicationContext )
        {
            // The base class runs first, then the remote app is torn down and the cloud agent
            // notified before the client stops. The local app is prepared last.
            base.PrepareToStop( operationContext, applicationContext );
            this.UninitializeRemoteApp();
            this.remoteServerAccessHandle = null;
            this.NotifyDisconnecting();
            this.remotingClient.Stop();
            this.LocalApp?.PrepareToStop(operationContext,applicationContext);
        }

        /// <summary>
        /// Forwards the license to the local app and, while connected, the remote app, wherever
        /// they implement ILicensedApplication.
        /// </summary>
        public void SetApplicationLicense( string license )
        {
            (this.LocalApp as ILicensedApplication)?.SetApplicationLicense( license );
            (this.RemoteApp as ILicensedApplication)?.SetApplicationLicense( license );
        }

        public MFApplicationLicenseStatus GetApplicationLicenseStatus( string license = null )
        {
            // A local app without licensing reports Valid, matching the rule used in
            // ResolveSupported.
            return this.LocalApp is ILicensedApplication la ? la.GetApplicationLicenseStatus( license ) : MFApplicationLicenseStatus.MFApplicationLicenseStatusValid;
        }

        public string GetApplicationLicenseDetails( string license = null )
        {
            // A local app without licensing reports the "no license needed" text.
            return this.LocalApp is ILicensedApplication la ? la.GetApplicationLicenseDetails( license ) : Strings.GroundLink_NoLicenseNeeded;
        }

        private void LoadSettings(Vault vault)
        {
            // Settings and their validity are updated together, so ConnectionAllowed always sees a
            // matching pair.
            Settings = settingsHelper.Load(vault);
            settingsValid = settingsHelper.IsValid(vault, Settings);
        }

        /// <summary>
        /// Can the ground communications facility be started given state of
        /// application and configuration?
        /// </summary>
        private bool ConnectionAllowed()
        {
            // Example: Supported and Enabled true with invalid settings gives false, and the
            // client is not started.
            return Supported && Settings.Enabled && settingsValid;
        }

        /// <summary>
        /// Tells the cloud-end "goodbye" in good faith.
        /// </summary>
        private void NotifyDisconnecting()
        {
            try
            {
                // The goodbye is made through RemoteCallControl.Quick, and only when the client
                // currently has a cloud agent.
                RemoteCallControl.Quick( () => {
                    this.remotingClient.CloudAgent?.Disconnect( this.GetInfo() );
                });
            }
            catch (Exception) // Ignore, we're stopping anyways
            {
            }
        }


    }
}
