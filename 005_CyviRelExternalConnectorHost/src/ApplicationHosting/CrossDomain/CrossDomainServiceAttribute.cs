using System;

namespace CyviRel.ExternalConnectorHost.ApplicationHosting.CrossDomain
{
	/// <summary>
	/// Marks a class whose instances are served to other application domains or processes, and the
	/// interface they are served as.
	/// </summary>
	[AttributeUsage( AttributeTargets.Class, Inherited = true, AllowMultiple = false )]
	public class CrossDomainServiceAttribute : Attribute
	{
		public CrossDomainServiceAttribute( Type serviceType )
		{
			this.ServiceType = serviceType;
		}

		/// <summary>
		/// The interface the instances are served as.
		/// </summary>
		public Type ServiceType { get; }
	}
}
