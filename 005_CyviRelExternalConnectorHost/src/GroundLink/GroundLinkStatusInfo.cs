using System;
using System.Collections.Generic;
using CyviRel.Extensibility.Applications;

namespace CyviRel.ExternalConnectorHost.GroundLink
{
	/// <summary>
	/// The state of a wrapped connector application's link to the cloud.
	/// </summary>
	[Flags]
	public enum GroundLinkStatusFlags
	{
		/// <summary>
		/// Nothing known yet.
		/// </summary>
		None = 0,

		/// <summary>
		/// The wrapper was created and initialized.
		/// </summary>
		Created = 1,

		/// <summary>
		/// The link to the cloud agent is up.
		/// </summary>
		Connected = 2,

		/// <summary>
		/// The connector application cannot be linked.
		/// </summary>
		Incompatible = 4,

		/// <summary>
		/// The connector application's licence is not valid.
		/// </summary>
		LicenseError = 8
	}

	/// <summary>
	/// The link status of one wrapped connector application, which its GroundApplicationWrapper
	/// publishes as an application extension for the ground agent's dashboard.
	/// </summary>
	[Serializable]
	public class GroundLinkStatusInfo : ApplicationExtension
	{
		/// <summary>
		/// The status of one repository connection of the connector application.
		/// </summary>
		[Serializable]
		public class ConnectionStatus
		{
			/// <summary>
			/// The connection's name.
			/// </summary>
			public string Name { get; set; }

			/// <summary>
			/// True when sessions can be opened on the connection.
			/// </summary>
			public bool CanConnect { get; set; }

			/// <summary>
			/// True when a configuration is staged for the connection and not yet applied.
			/// </summary>
			public bool HasStagedConfig { get; set; }
		}

		/// <summary>
		/// The connector application's GUID.
		/// </summary>
		public Guid Guid { get; set; }

		/// <summary>
		/// The connector application's name.
		/// </summary>
		public string Name { get; set; }

		/// <summary>
		/// The name of the cloud vault the link serves.
		/// </summary>
		public string VaultName { get; set; }

		/// <summary>
		/// The GUID of the cloud vault the link serves.
		/// </summary>
		public string VaultGuid { get; set; }

		/// <summary>
		/// The state of the link.
		/// </summary>
		public GroundLinkStatusFlags Flags { get; set; }

		/// <summary>
		/// Why the connector application cannot be linked.
		/// </summary>
		public List<string> Errors { get; set; } = new List<string>();

		/// <summary>
		/// The connector application's licence error, if any.
		/// </summary>
		public string LicenseError { get; set; }

		/// <summary>
		/// The licence error of the connector application's counterpart in the cloud, if any.
		/// </summary>
		public string RemoteLicenseError { get; set; }

		/// <summary>
		/// The last error of the link's connection.
		/// </summary>
		public string LastConnectionError { get; set; }

		/// <summary>
		/// When the link last tried to connect.
		/// </summary>
		public DateTime TimeOfConnectTry { get; set; }

		/// <summary>
		/// When the link was lost; DateTime.MinValue while it is connected.
		/// </summary>
		public DateTime TimeOfDisconnect { get; set; }

		/// <summary>
		/// The repository connections of the connector application, by their IDs.
		/// </summary>
		public Dictionary<string, ConnectionStatus> Connections { get; } = new Dictionary<string, ConnectionStatus>();

		/// <summary>
		/// True when the flag is set.
		/// </summary>
		public bool HasFlag( GroundLinkStatusFlags flag )
		{
			return ( this.Flags & flag ) == flag;
		}

		/// <summary>
		/// Adds or updates the status of a connection; a null argument keeps the current value.
		/// </summary>
		public void SetConnection( string id, string name, bool? canConnect, bool? hasStagedConfig )
		{
			ConnectionStatus connection;
			if( !this.Connections.TryGetValue( id, out connection ) )
			{
				connection = new ConnectionStatus();
				this.Connections.Add( id, connection );
			}
			if( name != null )
				connection.Name = name;
			if( canConnect.HasValue )
				connection.CanConnect = canConnect.Value;
			if( hasStagedConfig.HasValue )
				connection.HasStagedConfig = hasStagedConfig.Value;
		}
	}
}
