/*
 * Keeps a remoting connection over a gRPC channel to a cloud agent. Start registers the channel
 * and schedules Connect at once; a successful Connect pings the agent, stores CloudAgent and
 * schedules KeepAlive, which pings again at each interval. Any failure closes the connection, and
 * the channel's Disconnected event drives OnDisconnected, which records the error and schedules a
 * reconnect while the client is running. channelLock guards IsRunning, settings and CloudAgent
 * changes, while the network calls run outside it. Stop clears that state and cancels the pending
 * task.
 */
using CyviRel.ExternalConnectorHost.GroundLink.GrpcRemoting;
using CyviRel.GroundLink;
using System;
using System.Collections.Generic;

namespace CyviRel.ExternalConnectorHost.GroundLink.GroundAgent
{
	/// <summary>
	/// This object contains connection logic 
	/// </summary>
	public class GroundLinkRemotingClient
	{
		public GroundLinkLogger Logger { get; private set; }

		private GrpcClientChannelSettings settings;
		private readonly GrpcClientChannel channel;

		private readonly RemotingServicesOperations remotingOps;

		/// <summary>
		/// Shared by connect and keep-alive scheduling; Stop cancels it.
		/// </summary>
		private readonly Debouncer keepConnectedDebouncer;
		public virtual bool IsRunning { get; set; }
		/// <summary>
		/// CloudAgent is set only after a successful ping, so connected means the agent answered.
		/// </summary>
		public virtual bool IsConnected => CloudAgent != null;

		public virtual CyviRel.GroundLink.CloudAgent CloudAgent { get; protected set; }
		public virtual event EventHandler<GrpcConnectionEventArgs> Connected;
		public virtual event EventHandler<GrpcConnectionEventArgs> Disconnected;

		/// <summary>
		/// MinValue while connected; otherwise the time the connection was lost, or construction
		/// time if never connected.
		/// </summary>
		public DateTime TimeOfDisconnect { get; set; }

		public DateTime TimeOfConnectTry { get; set; }

		public string LastError { get; set; }

		private readonly object channelLock = new object();

		public GroundLinkRemotingClient(
			GroundLinkLogger logger = null,
			GrpcClientChannel channel = null,
			RemotingServicesOperations remotingOps = null,
			Debouncer keepConnectedDebouncer = null)
		{
			Logger = logger;
			this.channel = channel ?? new GrpcClientChannel();
			this.remotingOps = remotingOps ?? new RemotingServicesOperations();
			this.keepConnectedDebouncer = keepConnectedDebouncer ?? new Debouncer();

			this.TimeOfDisconnect = DateTime.Now;

			// Subscribed once for the object's lifetime, so every channel disconnect reaches
			// OnDisconnected.
			this.channel.Disconnected += OnDisconnected;
		}

		public virtual void Start(GrpcClientChannelSettings settings)
		{
			lock(channelLock)
			{
				if(IsRunning)
				{
					throw new InvalidOperationException("Client is already running.");
				}

				Logger?.Info(Strings.GroundLink_ClientStarting);

				// Set before the try so that Stop in the catch does the cleanup instead of
				// returning early, then the error is rethrown.
				IsRunning = true;
				try
				{
					remotingOps.RegisterChannel(channel, false);
					GroundLinkAssemblyResolver.Enable();
					this.settings = settings;
					channel.SetTimeouts(this.settings.Timeouts);

					ScheduleTask(Connect, 0);
				}
				catch(Exception)
				{
					Stop();
					throw;
				}
			}
		}

		public virtual void Stop()
		{
			lock(channelLock)
			{
				if(!IsRunning)
				{
					return;
				}
				Logger?.Info(Strings.GroundLink_ClientStopping);

				IsRunning = false;
				this.CloudAgent = null;
				keepConnectedDebouncer.Cancel();
				settings = null;

				channel.StopListening(null);
				remotingOps.UnregisterChannel(channel);
			}
		}

		private void ScheduleNextKeepAlive()
		{
			ScheduleTask(KeepAlive, settings.KeepAliveIntervalSeconds);
		}

		private void ScheduleNextReconnect()
		{
			ScheduleTask(Connect, settings.ReconnectIntervalSeconds);
		}

		private void ScheduleTask(Action action, int delaySeconds)
		{
			// Seconds become milliseconds, e.g. an interval of 30 schedules after 30000 ms.
			keepConnectedDebouncer.Schedule(action, delaySeconds * 1000);
		}

		private void KeepAlive()
		{
			// Only the running check holds the lock; the ping runs outside it.
			lock(channelLock)
			{
				if(!IsRunning)
				{
					return;
				}
			}

			try
			{
				var pingInfo = new GroundClientPingInfo(remotingOps.GetServerIdentity());
				var res = RemoteCallControl.Quick(() => this.CloudAgent.Ping(pingInfo));

				if(!res.RemoteApplicationFound)
				{
					throw new Exception(ErrorStrings.GroundLink_ZombieApplication);
				}

				ScheduleNextKeepAlive();
			}
			catch(Exception ex)
			{
				// A timed-out ping is tolerated if a message arrived within the keep-alive
				// interval, e.g. interval 30 and last message 12 seconds ago reschedules instead
				// of closing.
				if(ex is TimeoutException)
				{
					var lastMsgRcvd = channel?.Connection?.LastMessageReceived;
					if(lastMsgRcvd != null && (DateTime.Now - lastMsgRcvd.Value).TotalSeconds < this.settings.KeepAliveIntervalSeconds)
					{
						Logger?.Debug(Strings.GroundLink_PingTimedOutStillHealthy, ex);
						ScheduleNextKeepAlive();
						return;
					}
				}
				// Closing raises the disconnect path, which schedules the reconnect.
				channel?.Connection?.Close(ex);
			}
		}

		private void Connect()
		{
			lock(channelLock)
			{
				if(!IsRunning || IsConnected)
				{
					return;
				}
			}

			// Recorded before the attempt, so it holds the last try even when connecting fails.
			TimeOfConnectTry = DateTime.Now;

			try
			{
				var connHeaders = new Dictionary<string, string>();
				connHeaders[CustomHeaders.TargetVault] = this.settings.VaultGuid;
				connHeaders[CustomHeaders.TargetService] = "ExternalConnector";
				connHeaders[CustomHeaders.RemotingServerId] = remotingOps.GetServerIdentity();

				channel.Connect(this.settings, connHeaders);
				var cloudAgentUri = channel.GetChannelUri() + "/" + GroundLink.CloudAgent.GroundLinkRemotingServer.CloudAgentUri;

				var agent = remotingOps.CreateRemoteObject<CloudAgent.CloudAgentApplication>(cloudAgentUri);
				// Connect with a ping
				RemoteCallControl.Quick(() => agent.Ping(null));

				Logger?.Info(Strings.GroundLink_ConnectedToVault);

				lock(channelLock)
				{
					// Stop may have run meanwhile: a stopped client keeps no cloud agent.
					if(!IsRunning)
					{
						return;
					}
					this.CloudAgent = new CyviRel.GroundLink.CloudAgent(agent);
					ScheduleNextKeepAlive();
				}
			}
			catch(Exception ex)
			{
				// No reconnect is scheduled here; closing the connection leads to OnDisconnected,
				// which schedules it.
				this.channel?.Connection?.Close(ex);
				return;
			}

			// Reached only after a successful connect while running.
			this.TimeOfDisconnect = DateTime.MinValue;
			LastError = null;
			Connected?.Invoke(this, new GrpcConnectionEventArgs(channel.Connection));
		}

		private void OnDisconnected(object sender, GrpcConnectionEventArgs eventArgs)
		{
			// Keeps the earliest loss time across repeated failed reconnects.
			if(TimeOfDisconnect == DateTime.MinValue)
			{
				TimeOfDisconnect = DateTime.Now;
			}

			string error = "";
			// No agent means a connect attempt failed while running, or the client was stopped;
			// only losing a live agent raises Disconnected.
			if(this.CloudAgent == null)
			{
				if(IsRunning)
				{
					error = Strings.GroundLink_ConnectToVaultFailed;
					Logger?.Warn(error, eventArgs.Exception);
				}
				else
				{
					error = Strings.GroundLink_DisconnectedFromVault;
					Logger?.Info(error);
				}
			}
			else
			{
				error = Strings.GroundLink_DisconnectedFromVault;
				Logger?.Warn(error, eventArgs.Exception);
				this.CloudAgent = null;
				Disconnected?.Invoke(this, eventArgs);
			}

			if(eventArgs.Exception != null)
			{
				// The exception message is added to the stored error on a new line.
				error += "\n" + eventArgs.Exception.Message;
			}
			LastError = error;

			if(IsRunning)
			{
				ScheduleNextReconnect();
			}
		}

		public virtual bool RunningWithSettings(GrpcClientChannelSettings settings)
		{
			lock(channelLock)
			{
				// False when not connected; otherwise only significant properties are compared.
				return IsConnected && this.settings.SignificantPropertiesEqual(settings);
			}
		}

		public virtual void UpdateSafeSettings(GrpcClientChannelSettings settings)
		{
			lock(channelLock)
			{
				if(IsRunning)
				{
					// Only insignificant properties are copied and timeouts reapplied; when
					// stopped, the call changes nothing.
					this.settings.UpdateInsignificantPropertiesFrom(settings);
					this.channel.SetTimeouts(this.settings.Timeouts);
				}
			}
		}
	}
}
