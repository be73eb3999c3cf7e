using System;

namespace CyviRel.Common.Types
{
	/// <summary>
	/// Information about a call that a remote constructor emitted, handed back to its caller.
	/// </summary>
	[Serializable]
	public class CallInformation
	{
	}
}
