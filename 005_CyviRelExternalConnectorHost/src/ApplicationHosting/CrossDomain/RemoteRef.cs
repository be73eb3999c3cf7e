using System;
using System.Runtime.Remoting.Lifetime;
using CyviRel.GroundLink;

namespace CyviRel.ExternalConnectorHost.ApplicationHosting.CrossDomain
{
	/// <summary>
	/// Creates <see cref="RemoteRef{T}"/>s.
	/// </summary>
	public static class RemoteRef
	{
		/// <summary>
		/// Wraps the object in a reference that keeps it alive while the reference is held.
		/// </summary>
		public static RemoteRef<T> Wrap<T>( T target ) where T : class
			=> new RemoteRef<T>( target );
	}

	/// <summary>
	/// A reference to an object that may live in another application domain or process. While the
	/// reference is held, it sponsors the lease of the remote object (for a wrapper, of the object
	/// the wrapper's <see cref="ISponsorableWrapper.GetOwner"/> gives), so the remote side keeps
	/// the object; once the reference is collected, the lease is no longer renewed.
	/// </summary>
	public class RemoteRef<T> where T : class
	{
		/// <summary>
		/// Creates the reference and sponsors the lease of the remote object, if it has one.
		/// </summary>
		public RemoteRef( T target )
		{
			this.Target = target;

			var owner = ( target as ISponsorableWrapper )?.GetOwner() ?? target as MarshalByRefObject;
			if ( owner != null && System.Runtime.Remoting.RemotingServices.IsTransparentProxy( owner ) &&
				System.Runtime.Remoting.RemotingServices.GetLifetimeService( owner ) is ILease lease )
			{
				lease.Register( new Sponsor( this ) );
			}
		}

		/// <summary>
		/// The referenced object.
		/// </summary>
		public T Target { get; }

		/// <summary>
		/// Renews the lease of the remote object while the reference lives.
		/// </summary>
		private class Sponsor : MarshalByRefObject, ISponsor
		{
			/// <summary>
			/// How long each renewal keeps the remote object.
			/// </summary>
			private static readonly TimeSpan renewalTime = TimeSpan.FromMinutes( 2 );

			private readonly WeakReference reference;

			public Sponsor( RemoteRef<T> reference )
			{
				this.reference = new WeakReference( reference );
			}

			public TimeSpan Renewal( ILease lease )
			{
				if ( this.reference.IsAlive )
					return renewalTime;

				// The reference is gone: the lease may end, and this sponsor is no longer reached.
				System.Runtime.Remoting.RemotingServices.Disconnect( this );
				return TimeSpan.Zero;
			}

			/// <summary>
			/// The sponsor lives until it lets the lease end.
			/// </summary>
			public override object InitializeLifetimeService() => null;
		}
	}
}
