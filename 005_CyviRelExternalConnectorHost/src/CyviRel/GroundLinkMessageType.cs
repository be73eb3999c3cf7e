using pbr = global::Google.Protobuf.Reflection;

namespace CyviRel
{
	/// <summary>
	/// The kind of a ground link message, as the protocol's descriptor names it.
	/// </summary>
	public enum GroundLinkMessageType
	{
		[pbr::OriginalName( "REQUEST" )] Request = 0,
		[pbr::OriginalName( "RESPONSE" )] Response = 1,
	}
}
