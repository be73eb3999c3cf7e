using System;
using System.Collections.Generic;
using System.Runtime.Serialization;
using System.Security.Claims;
using Grpc.Core;

namespace CyviRel.ExternalConnectorHost.GroundLink.GrpcRemoting
{
	/// <summary>
	/// Authenticate event args.
	/// </summary>
	[Serializable]
#pragma warning disable CA1032 // Implement standard exception constructors
	public class GrpcAuthenticationEventArgs
		: EventArgs
#pragma warning restore CA1032 // Implement standard exception constructors
	{
		/// <summary>
		/// Provides a mapping from gRPC request headers into a .NET dictionary.
		/// </summary>
		/// <remarks>Gets reset to null after <see cref="System.Runtime.Serialization.OnSerializingAttribute"/>, so later invocation
		/// of event handlers will not be able to access this information.</remarks>
		public Dictionary<string, string> Headers { get; private set; }

		/// <summary>
		/// Creates a new instance of args from Grpc.Core.
		/// </summary>
		/// <param name="context">The context.</param>
		public GrpcAuthenticationEventArgs( ServerCallContext context )
		{
			// Binary headers are skipped, so the dictionary holds only text values.
			this.Headers = new Dictionary<string, string>();
            // A context without request headers leaves an empty dictionary rather than null.
            if(context.RequestHeaders == null)
                return;
			
            foreach ( var entry in context.RequestHeaders )
				if ( !entry.IsBinary )
					this.Headers.Add( entry.Key, entry.Value );
        }

        /// <summary>
        /// Creates a new instance of args from the given headers.
        /// </summary>
        /// <param name="headers">The headers.</param>
        public GrpcAuthenticationEventArgs(Dictionary<string, string> headers)
        {
            // The given dictionary is kept by reference, so handlers see and can change the
            // caller's headers.
            this.Headers = headers;
        }

        /// <summary>
        /// Forgets the headers from the args.
        /// </summary>
        /// <param name="context">The context.</param>
        [OnSerializing]
		internal void OnSerializing( StreamingContext context )
		{
			// Headers are cleared before serialization so they are not carried into the serialized
			// args.
			this.Headers = null;
		}
	}
}
