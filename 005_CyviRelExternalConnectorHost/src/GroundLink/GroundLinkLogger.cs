using System;
using System.Collections.Generic;
using System.Diagnostics;
using CyviRel.Extensibility.Applications;

namespace CyviRel.ExternalConnectorHost.GroundLink
{
	/// <summary>
	/// The log of one end of the ground link: each entry carries the logger's headers (which end,
	/// which vault, which application), its level, its message and its exception. Debug entries
	/// are written only while <see cref="LogDebugMessages"/> is set.
	/// </summary>
	public class GroundLinkLogger
	{
		public GroundLinkLogger( params string[] headers )
		{
			this.Headers = new List<string>( headers ?? new string[ 0 ] );
		}

		/// <summary>
		/// The lines that head each entry.
		/// </summary>
		public List<string> Headers { get; }

		/// <summary>
		/// True when debug entries are written.
		/// </summary>
		public bool LogDebugMessages { get; set; }

		/// <summary>
		/// The header naming a vault.
		/// </summary>
		public static string VaultHeader( CyviRelAPI.Vault vault )
			=> "Vault: " + vault.Name + " " + vault.GetGUID();

		/// <summary>
		/// The header naming a vault application.
		/// </summary>
		public static string ApplicationHeader( IApplicationContext applicationContext )
			=> "Application: " + applicationContext.Name + " " + applicationContext.Guid.ToString( "B" );

		public virtual void Debug( string message, Exception exception = null )
		{
			if ( this.LogDebugMessages )
				this.Write( TraceEventType.Verbose, message, exception );
		}

		public virtual void Info( string message, Exception exception = null )
			=> this.Write( TraceEventType.Information, message, exception );

		public virtual void Warn( string message, Exception exception = null )
			=> this.Write( TraceEventType.Warning, message, exception );

		public virtual void Error( string message, Exception exception = null )
			=> this.Write( TraceEventType.Error, message, exception );

		/// <summary>
		/// Writes the entry to the process's trace listeners.
		/// </summary>
		protected virtual void Write( TraceEventType level, string message, Exception exception )
		{
			var entry = "[" + string.Join( " | ", this.Headers ) + "] " + level + ": " + message;
			if ( exception != null )
				entry += Environment.NewLine + exception;
			Trace.WriteLine( entry );
		}
	}
}
