using System;
using System.Collections.Generic;
using System.Diagnostics;
using System.Threading;
using CyviRel.ExternalConnectorHost.GroundLink.GrpcRemoting;

namespace CyviRel.Tests.LinkClient
{
	/// <summary>
	/// The object the test process (the cloud end) marshals as LinkTarget.rem.
	/// </summary>
	public interface ILinkTarget
	{
		string Greet( ILinkPeer peer, string text );
	}

	/// <summary>
	/// The object this process (the ground end) hands to the cloud end.
	/// </summary>
	public interface ILinkPeer
	{
		string Echo( string text );
		void Sleep( int milliseconds );
		byte[] Bytes( int size );
		int Length( byte[] data );
	}

	public class Peer : MarshalByRefObject, ILinkPeer
	{
		public string Echo( string text ) => Process.GetCurrentProcess().Id + ":" + text;
		public void Sleep( int milliseconds ) => Thread.Sleep( milliseconds );
		public byte[] Bytes( int size ) => new byte[ size ];
		public int Length( byte[] data ) => data.Length;
	}

	/// <summary>
	/// Usage: CyviRel.Tests.LinkClient.exe port secret|-. Links to 127.0.0.1:port as a ground
	/// host does, greets the cloud end's LinkTarget.rem with a Peer, prints the answer, and keeps
	/// the link until standard input closes.
	/// </summary>
	public static class Program
	{
		public static int Main( string[] args )
		{
			var ops = new RemotingServicesOperations();
			var channel = new GrpcClientChannel();
			ops.RegisterChannel( channel, false );
			try
			{
				var settings = new GrpcClientChannelSettings
				{
					NetworkAddress = "127.0.0.1",
					Endpoint = int.Parse( args[ 0 ] ),
					Secure = false,
					SharedSecret = args[ 1 ] == "-" ? null : args[ 1 ]
				};
				var headers = new Dictionary<string, string> { [ CustomHeaders.RemotingServerId ] = ops.GetServerIdentity() };
				channel.Connect( settings, headers );
				var target = ops.CreateRemoteObject<ILinkTarget>( channel.GetChannelUri() + "/LinkTarget.rem" );
				Console.WriteLine( "identity " + ops.GetServerIdentity() );
				Console.WriteLine( "greeted " + target.Greet( new Peer(), "hello" ) );
				while ( Console.ReadLine() != null ) { }
				return 0;
			}
			catch ( Exception ex )
			{
				Console.WriteLine( "failed " + ex.GetBaseException().Message );
				return 1;
			}
			finally
			{
				channel.Disconnect();
				ops.UnregisterChannel( channel );
			}
		}
	}
}
