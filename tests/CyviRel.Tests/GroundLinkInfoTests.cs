/*
 * Checks the data types that describe remote services, applications, vaults and connections, with
 * no network involved. One test drives a RemoteServiceInfo through adding connections, reading
 * them back, cloning, clearing connection references and a data contract round trip. The other
 * tests check that equality and hash codes depend only on the identifying guids, that an
 * application's vault info is copied in and out, and when a BinaryResponse counts as empty.
 */
using System;
using System.IO;
using System.Linq;
using System.Runtime.Serialization;
using CyviRel.Extensibility.ExternalRepositories;
using CyviRel.GroundLink;
using Xunit;

namespace CyviRel.Tests
{
	/// <summary>
	/// The rules of 001's infos: the connection list, equality and hashing, and the small helpers.
	/// </summary>
	public class GroundLinkInfoTests
	{
		/// <summary>
		/// Minimal IRepositoryConnection whose members return null or false; the tests only check
		/// that this same instance comes back from the connection list and never call into it.
		/// </summary>
		class Connection : IRepositoryConnection
		{
			public IRepositoryConnectorDeclaration Declaration => null;
			public bool CanOpenSessions => false;
			public ConnectionInfo GetConnectionInfo() => null;
		}

		/// <summary>
		/// Every text derives from id, so "a" gives display name "Display a" and connection name
		/// "name a"; the vault guid is fresh on each call.
		/// </summary>
		static RemoteConnectionInfo Info( string id ) => new RemoteConnectionInfo
		{
			Id = id,
			VaultGuid = Guid.NewGuid(),
			Declaration = new SerializableRepositoryConnectorDeclaration { DisplayName = "Display " + id },
			ConnectionInfo = new ConnectionInfo( id, "name " + id )
		};

		[Fact]
		public void ConnectionListKeepsInfosAsJsonAndClearsOnlyTheConnections()
		{
			var service = new RemoteServiceInfo { ApplicationGuid = Guid.NewGuid(), Guid = Guid.NewGuid() };
			var info = Info( "a" );
			var connection = new Connection();
			service.AddConnection( info, connection );
			service.AddConnection( Info( "b" ), null );

			// The info read back is a different object with equal values, so the list hands out
			// copies rather than the caller's instance.
			var first = service.GetConnections().First();
			Assert.NotSame( info, first.Item1 );
			Assert.Equal( "a", first.Item1.Id );
			Assert.Equal( info.VaultGuid, first.Item1.VaultGuid );
			// Name comes from the declaration's display name.
			Assert.Equal( "Display a", first.Item1.Name );
			Assert.Equal( "name a", first.Item1.ConnectionInfo.Name );
			Assert.Same( connection, first.Item2 );
			// Changing the returned copy does not reach the stored entry, since each
			// GetConnections call yields new infos.
			first.Item1.Id = "changed";
			Assert.Equal( "a", service.GetConnections().First().Item1.Id );

			// Clone copies the list itself but shares its entries, so index 0 is the same object
			// in both lists.
			var clone = service.Clone();
			Assert.NotSame( service.Connections, clone.Connections );
			Assert.Same( service.Connections[ 0 ], clone.Connections[ 0 ] );

			// The clone still sees the connection after this, so clearing must replace the entries
			// in the service's own list rather than change the shared ones; ids and their order
			// stay.
			service.ClearRemoteConnectionReferences();
			Assert.Equal( new[] { "a", "b" }, service.GetConnections().Select( t => t.Item1.Id ) );
			Assert.All( service.GetConnections(), t => Assert.Null( t.Item2 ) );
			Assert.Same( connection, clone.Connections[ 0 ].Item2 );

			string key = service.GetDefaultDomainDefinitionKey();
			// Both guids in "N" format are 32 hex digits each, joined by a dot: 32 + 1 + 32 = 65
			// characters.
			Assert.Equal( service.ApplicationGuid.ToString( "N" ) + "." + service.Guid.ToString( "N" ), key );
			Assert.Equal( 65, key.Length );
			// A null list reads as empty rather than throwing.
			Assert.Empty( new RemoteServiceInfo { Connections = null }.GetConnections() );

			// Read back by its data contract it has no connection list: it clears and clones, and
			// the clone keeps the service's description and domain definition.
			service.Publisher = "publisher";
			service.DomainDefinition = "definition";
			var serializer = new DataContractSerializer( typeof( RemoteServiceInfo ) );
			var stream = new MemoryStream();
			serializer.WriteObject( stream, service );
			stream.Position = 0;
			var read = (RemoteServiceInfo) serializer.ReadObject( stream );
			read.ClearRemoteConnectionReferences();
			var copy = read.Clone();
			Assert.Null( copy.Connections );
			Assert.Equal( "publisher", copy.Publisher );
			Assert.Equal( "definition", copy.DomainDefinition );
			// With no declaration, Name falls back to Id.
			Assert.Equal( "x", new RemoteConnectionInfo { Id = "x" }.Name );
		}

		[Fact]
		public void EqualityAndHashFollowTheIdentifyingGuidsOnly()
		{
			Guid vault = Guid.NewGuid(), app = Guid.NewGuid(), service = Guid.NewGuid();
			// Application infos match on vault and application guid while names and remoting id
			// are ignored; service infos match on vault and service guid, ignoring the application
			// guid.
			var a1 = new RemoteApplicationInfo { VaultGuid = vault, ApplicationGuid = app, ApplicationName = "one", RemotingId = "r1" };
			var a2 = new RemoteApplicationInfo { VaultGuid = vault, ApplicationGuid = app, ApplicationName = "two" };
			Assert.True( a1.Equals( (object) a2 ) );
			Assert.Equal( a1.GetHashCode(), a2.GetHashCode() );
			Assert.False( a1.Equals( new RemoteApplicationInfo { VaultGuid = vault, ApplicationGuid = Guid.NewGuid() } ) );
			Assert.False( a1.Equals( (RemoteApplicationInfo) null ) );
			// An object of another type compares unequal instead of throwing.
			Assert.False( a1.Equals( "text" ) );

			var s1 = new RemoteServiceInfo { VaultGuid = vault, Guid = service, ApplicationGuid = app, Name = "one" };
			var s2 = new RemoteServiceInfo { VaultGuid = vault, Guid = service, ApplicationGuid = Guid.NewGuid() };
			Assert.True( s1.Equals( (object) s2 ) );
			Assert.Equal( s1.GetHashCode(), s2.GetHashCode() );
			Assert.False( s1.Equals( new RemoteServiceInfo { VaultGuid = Guid.NewGuid(), Guid = service } ) );
			Assert.False( s1.Equals( (RemoteServiceInfo) null ) );

			var v1 = new RemoteVaultInfo( vault, "one" );
			Assert.True( v1.Equals( (object) new RemoteVaultInfo( vault, "two" ) ) );
			// A vault info's hash is exactly its guid's hash, so name changes never move it
			// between hash buckets.
			Assert.Equal( vault.GetHashCode(), v1.GetHashCode() );
			Assert.False( v1.Equals( new RemoteVaultInfo( Guid.NewGuid(), "one" ) ) );
			Assert.False( v1.Equals( (RemoteVaultInfo) null ) );
		}

		[Fact]
		public void RemoteVaultInfoOfAnApplicationIsACopyAndNullResetsIt()
		{
			var vault = Guid.NewGuid();
			// Setting RemoteVaultInfo fills VaultGuid, and the getter hands out a copy, so
			// renaming what it returns leaves the stored name unchanged.
			var app = new RemoteApplicationInfo { RemoteVaultInfo = new RemoteVaultInfo( vault, "Sample" ) };
			Assert.Equal( vault, app.VaultGuid );
			app.RemoteVaultInfo.Name = "changed";
			Assert.Equal( "Sample", app.RemoteVaultInfo.Name );

			// Null resets the guid to Guid.Empty and the vault name to null.
			app.RemoteVaultInfo = null;
			Assert.Equal( Guid.Empty, app.VaultGuid );
			Assert.Null( app.VaultName );
		}

		[Fact]
		public void BinaryResponseIsEmptyForNullAndZeroLengthContent()
		{
			Assert.True( new BinaryResponse().IsEmpty );
			// Empty covers both null content and a zero-length array.
			Assert.True( new BinaryResponse { Content = new byte[ 0 ] }.IsEmpty );
			Assert.False( new BinaryResponse { Content = new byte[] { 1 } }.IsEmpty );
		}
	}
}
