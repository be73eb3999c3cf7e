using System;
using System.Net;
using System.Net.Sockets;
using System.Threading;
using Xunit;

namespace CyviRel.Tests
{
	/// <summary>
	/// What the ground link tests share: a free port on 127.0.0.1, and waiting for what another
	/// thread or process brings about.
	/// </summary>
	static class LinkTestHelpers
	{
		public static int FreePort()
		{
			var listener = new TcpListener( IPAddress.Loopback, 0 );
			listener.Start();
			var port = ( (IPEndPoint) listener.LocalEndpoint ).Port;
			listener.Stop();
			return port;
		}

		public static void WaitUntil( Func<bool> condition, string what, int seconds = 30 )
		{
			var until = DateTime.Now.AddSeconds( seconds );
			while( !condition() )
			{
				Assert.True( DateTime.Now < until, "Timed out waiting for " + what + "." );
				Thread.Sleep( 50 );
			}
		}
	}
}
