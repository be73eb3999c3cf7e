using CyviRel.VAF.Configuration.JsonMapping;
using System;
using System.Linq;

namespace CyviRel.VaultSettingsManager
{
	/// <summary>
	/// An attribute that allows you to define a specific <see cref="IJsonValueMapper"/> when declaring a class.
	/// </summary>
	public class JsonValueMapperAttribute : Attribute
	{
		/// <summary>
		/// The type of the <see cref="IJsonValueMapper"/> to use when mapping.
		/// </summary>
		public Type Mapper { get; private set; }
		/// <summary>
		/// An optional string identifying a target for the mapper.
		/// <para/>
		/// Target determines when the mapping will be used as some map process may have different targets.
		/// </summary>
		public string Target { get; set; }

		/// <summary>
		/// Constructor.
		/// </summary>
		/// <param name="mapper">The type of the <see cref="IJsonValueMapper"/> implementor.</param>
		/// <param name="target">An optional string identifying a target for the mapper.</param>
		public JsonValueMapperAttribute(Type mapper, string target = null)
			: base()
		{
			// Validation happens when the attribute is constructed, so a bad mapper type fails as
			// soon as the attribute is read rather than when mapping starts.
			if (mapper == null)
				throw new ArgumentNullException(nameof(mapper));

			if (!mapper.GetInterfaces().Contains(typeof(IJsonValueMapper)))
				throw new ArgumentException($"Type must implement {nameof(IJsonValueMapper)}.");

			// A parameterless constructor is required because the proxy creates the mapper with
			// Activator.CreateInstance and no arguments.
			if (mapper.GetConstructor(Type.EmptyTypes) == null)
				throw new ArgumentException($"Type must implement a parameterless constructor.");

			this.Mapper = mapper;

			this.Target = target;
		}
	}
}
