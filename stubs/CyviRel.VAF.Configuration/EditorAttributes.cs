// Stand-in for the configuration framework's editor and security attributes: they describe how a
// settings member is edited, validated and secured in the admin's configuration editor.
using System;

namespace CyviRel.VAF.Configuration
{
	/// <summary>
	/// Describes how a settings member is shown and validated in the configuration editor.
	/// </summary>
	[AttributeUsage( AttributeTargets.Property | AttributeTargets.Field | AttributeTargets.Class, AllowMultiple = false, Inherited = true )]
	public class JsonConfEditorAttribute : Attribute
	{
		public string Label { get; set; }
		public string HelpText { get; set; }
		public string ResourceIdPrefix { get; set; }
		public bool IsRequired { get; set; }
		public bool Hidden { get; set; }
		public bool ClearOnCopy { get; set; }
		public object DefaultValue { get; set; }
		public string TypeEditor { get; set; }
		public string RegExMask { get; set; }
		public string NameMember { get; set; }
		public string ChildName { get; set; }
		public string ShowWhen { get; set; }
	}

	/// <summary>
	/// An editor for an integer member, with its bounds.
	/// </summary>
	[AttributeUsage( AttributeTargets.Property | AttributeTargets.Field, AllowMultiple = false, Inherited = true )]
	public class JsonConfIntegerEditorAttribute : JsonConfEditorAttribute
	{
		public JsonConfIntegerEditorAttribute()
		{
			this.Min = int.MinValue;
			this.Max = int.MaxValue;
		}

		public int Min { get; set; }
		public int Max { get; set; }
	}

	/// <summary>
	/// Who may see and change a settings member, and whether it is a password.
	/// </summary>
	[AttributeUsage( AttributeTargets.Property | AttributeTargets.Field | AttributeTargets.Class, AllowMultiple = false, Inherited = true )]
	public class SecurityAttribute : Attribute
	{
		/// <summary>
		/// The user levels of the vault, from the least to the most privileged.
		/// </summary>
		public enum UserLevel
		{
			None = 0,
			VaultUser = 1,
			VaultAdministrator = 2,
			Administrative = 3,
			SystemAdministrator = 4
		}

		/// <summary>
		/// A password is redacted when the settings are read.
		/// </summary>
		public bool IsPassword { get; set; }

		/// <summary>
		/// The least user level that may change the member.
		/// </summary>
		public UserLevel ChangeBy { get; set; }

		/// <summary>
		/// The least user level that may see the member.
		/// </summary>
		public UserLevel ViewBy { get; set; }
	}
}
