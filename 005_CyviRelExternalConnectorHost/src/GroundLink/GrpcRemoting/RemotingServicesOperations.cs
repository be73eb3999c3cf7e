using System;
using System.Linq;
using System.Runtime.Remoting.Channels;

namespace CyviRel.ExternalConnectorHost.GroundLink.GrpcRemoting
{
	/// <summary>
	/// The .NET Remoting operations the ground link uses, in one replaceable place.
	/// </summary>
	public class RemotingServicesOperations
	{
		/// <summary>
		/// The identity of this AppDomain's remoting server, found once.
		/// </summary>
		private static readonly Lazy<string> serverIdentity = new Lazy<string>( FindServerIdentity );

		/// <summary>
		/// Registers the channel with the remoting services.
		/// </summary>
		public virtual void RegisterChannel( IChannel channel, bool ensureSecurity )
			=> ChannelServices.RegisterChannel( channel, ensureSecurity );

		/// <summary>
		/// Unregisters the channel, if it is registered.
		/// </summary>
		public virtual void UnregisterChannel( IChannel channel )
		{
			if ( ChannelServices.RegisteredChannels.Contains( channel ) )
				ChannelServices.UnregisterChannel( channel );
		}

		/// <summary>
		/// Returns the first segment of the URIs under which this AppDomain marshals objects:
		/// the other end routes calls on our objects to our connection by it.
		/// </summary>
		public virtual string GetServerIdentity() => serverIdentity.Value;

		/// <summary>
		/// Creates a proxy for the remote object at the URI.
		/// </summary>
		public virtual T CreateRemoteObject<T>( string uri )
			=> (T) System.Runtime.Remoting.RemotingServices.Connect( typeof( T ), uri );

		/// <summary>
		/// Marshals a probe object and reads the identity from its URI.
		/// </summary>
		private static string FindServerIdentity()
		{
			var probe = new Probe();
			try
			{
				var uri = System.Runtime.Remoting.RemotingServices.Marshal( probe ).URI;
				return uri.TrimStart( '/' ).Split( '/' )[ 0 ];
			}
			finally
			{
				System.Runtime.Remoting.RemotingServices.Disconnect( probe );
			}
		}

		/// <summary>
		/// An object marshaled only to read the URI it gets.
		/// </summary>
		private class Probe : MarshalByRefObject
		{
		}
	}
}
