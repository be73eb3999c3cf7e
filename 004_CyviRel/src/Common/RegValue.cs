namespace CyviRel.Common
{
	/// <summary>
	/// A value read from the registry: an int for a DWORD, a string for a string.
	/// </summary>
	internal class RegValue
	{
		private readonly object value;

		public RegValue(object value)
		{
			this.value = value;
		}

		public object GetValue()
		{
			return value;
		}
	}
}
