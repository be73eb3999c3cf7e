/*
 * Defines the protocol buffer message that travels over the ground link channel, and the
 * descriptor it is built from. The static reflection class turns an embedded serialized file
 * descriptor into a FileDescriptor once, and GroundLinkMessage's Descriptor reads the first
 * message type from it. Each message carries a type, an id, a URI and two byte fields. Factory
 * methods fill these for requests, responses, test messages and error responses; headers are
 * stored as BinaryFormatter output that is read back through a type binder, and data is stored as
 * raw bytes. Messages round-trip either through protobuf wire format or through ISerializable.
 */
#pragma warning disable 1591

using System;
using System.IO;
using System.Runtime.Remoting.Channels;
using System.Runtime.Serialization;
using System.Runtime.Serialization.Formatters.Binary;
using System.Security.Permissions;
using System.Text;
using pb = global::Google.Protobuf;
using pbr = global::Google.Protobuf.Reflection;

namespace CyviRel
{
	/// <summary>
	/// Holds the reflection information for the ground link protocol.
	/// </summary>
	public static class CyvirelGroundlinkReflection
	{
		private static pbr::FileDescriptor descriptor;

		/// <summary>File descriptor for the ground link protocol.</summary>
		public static pbr::FileDescriptor Descriptor
		{
			get { return descriptor; }
		}

		static CyvirelGroundlinkReflection()
		{
			// Serialized file descriptor for the protocol, joined from Base64 pieces;
			// FromGeneratedCode below parses it.
			byte[] descriptorData = Convert.FromBase64String(string.Concat(
				"ChdtZmlsZXMuZ3JvdW5kbGluay5wcm90bxIGTUZpbGVzIngKEUdyb3VuZExp",
				"bmtNZXNzYWdlEisKBHR5cGUYASABKA4yHS5NRmlsZXMuR3JvdW5kTGlua01l",
				"c3NhZ2VUeXBlEgoKAmlkGAIgASgJEgsKA3VyaRgDIAEoCRIPCgdoZWFkZXJz",
				"GAQgASgMEgwKBGRhdGEYBSABKAwqMgoVR3JvdW5kTGlua01lc3NhZ2VUeXBl",
				"EgsKB1JFUVVFU1QQABIMCghSRVNQT05TRRABMmUKDklSUENHcm91bmRMaW5r",
				"ElMKFU9wZW5Hcm91bmRMaW5rQ2hhbm5lbBIZLk1GaWxlcy5Hcm91bmRMaW5r",
				"TWVzc2FnZRoZLk1GaWxlcy5Hcm91bmRMaW5rTWVzc2FnZSIAKAEwAWIGcHJv",
				"dG8z"));
			// The name array gives the property for each field in the descriptor's field order, so
			// reflection binds each field to its accessor; the file has no dependency descriptors.
			descriptor = pbr::FileDescriptor.FromGeneratedCode(descriptorData,
				new pbr::FileDescriptor[] { },
				new pbr::GeneratedClrTypeInfo(new[] { typeof(GroundLinkMessageType) }, new pbr::GeneratedClrTypeInfo[] {
					new pbr::GeneratedClrTypeInfo(typeof(GroundLinkMessage), GroundLinkMessage.Parser, new[] { "Type", "Id", "Uri", "Headers", "Data" }, null, null, null)
				}));
		}
	}

	/// <summary>
	/// A single message sent through the ground link channel.
	/// </summary>
	[Serializable]
	public sealed class GroundLinkMessage : pb::IMessage<GroundLinkMessage>, IEquatable<GroundLinkMessage>, pb::IDeepCloneable<GroundLinkMessage>, ISerializable
	{
		/// <summary>
		/// Sentinel URIs: IsTestMessage and IsErrorMessage recognise a message only by its Uri
		/// matching one of these, so a real request using either text would be treated the same
		/// way.
		/// </summary>
		private const string TestMessageUri = "**TEST-MESSAGE-ONLY**";
		private const string ErrorMessageUri = "**ERROR-MESSAGE**";

		private static readonly pb::MessageParser<GroundLinkMessage> _parser = new pb::MessageParser<GroundLinkMessage>(() => new GroundLinkMessage());
		/// <summary>
		/// Stays null until parsing meets a tag this class does not know; such fields are kept and
		/// written back out.
		/// </summary>
		private pb::UnknownFieldSet _unknownFields;

		[global::System.Diagnostics.DebuggerNonUserCode]
		public static pb::MessageParser<GroundLinkMessage> Parser { get { return _parser; } }

		[global::System.Diagnostics.DebuggerNonUserCode]
		public static pbr::MessageDescriptor Descriptor
		{
			get { return CyvirelGroundlinkReflection.Descriptor.MessageTypes[0]; }
		}

		[global::System.Diagnostics.DebuggerNonUserCode]
		pbr::MessageDescriptor pb::IMessage.Descriptor
		{
			get { return Descriptor; }
		}

		[global::System.Diagnostics.DebuggerNonUserCode]
		public GroundLinkMessage()
		{
		}

		/// <summary>
		/// Copies field references; ByteString values are immutable, so sharing them between the
		/// two messages does not let one change the other.
		/// </summary>
		[global::System.Diagnostics.DebuggerNonUserCode]
		public GroundLinkMessage(GroundLinkMessage other) : this()
		{
			type_ = other.type_;
			id_ = other.id_;
			uri_ = other.uri_;
			headers_ = other.headers_;
			data_ = other.data_;
			_unknownFields = pb::UnknownFieldSet.Clone(other._unknownFields);
		}

		[global::System.Diagnostics.DebuggerNonUserCode]
		public GroundLinkMessage Clone()
		{
			return new GroundLinkMessage(this);
		}

		/// <summary>Field number for the "type" field.</summary>
		public const int TypeFieldNumber = 1;
		private GroundLinkMessageType type_;
		[global::System.Diagnostics.DebuggerNonUserCode]
		public GroundLinkMessageType Type
		{
			get { return type_; }
			set { type_ = value; }
		}

		/// <summary>Field number for the "id" field.</summary>
		public const int IdFieldNumber = 2;
		/// <summary>
		/// String and byte fields start empty rather than null, and their setters throw on null, so
		/// the size, hash and write code can test Length without null checks.
		/// </summary>
		private string id_ = "";
		[global::System.Diagnostics.DebuggerNonUserCode]
		public string Id
		{
			get { return id_; }
			set { id_ = pb::ProtoPreconditions.CheckNotNull(value, "value"); }
		}

		/// <summary>Field number for the "uri" field.</summary>
		public const int UriFieldNumber = 3;
		private string uri_ = "";
		[global::System.Diagnostics.DebuggerNonUserCode]
		public string Uri
		{
			get { return uri_; }
			set { uri_ = pb::ProtoPreconditions.CheckNotNull(value, "value"); }
		}

		/// <summary>Field number for the "headers" field.</summary>
		public const int HeadersFieldNumber = 4;
		private pb::ByteString headers_ = pb::ByteString.Empty;
		[global::System.Diagnostics.DebuggerNonUserCode]
		public pb::ByteString Headers
		{
			get { return headers_; }
			set { headers_ = pb::ProtoPreconditions.CheckNotNull(value, "value"); }
		}

		/// <summary>Field number for the "data" field.</summary>
		public const int DataFieldNumber = 5;
		private pb::ByteString data_ = pb::ByteString.Empty;
		[global::System.Diagnostics.DebuggerNonUserCode]
		public pb::ByteString Data
		{
			get { return data_; }
			set { data_ = pb::ProtoPreconditions.CheckNotNull(value, "value"); }
		}

		[global::System.Diagnostics.DebuggerNonUserCode]
		public override bool Equals(object other)
		{
			return Equals(other as GroundLinkMessage);
		}

		[global::System.Diagnostics.DebuggerNonUserCode]
		public bool Equals(GroundLinkMessage other)
		{
			if (ReferenceEquals(other, null))
			{
				return false;
			}
			if (ReferenceEquals(other, this))
			{
				return true;
			}
			if (Type != other.Type) return false;
			if (Id != other.Id) return false;
			if (Uri != other.Uri) return false;
			// ByteString's equality operators compare contents, not references.
			if (Headers != other.Headers) return false;
			if (Data != other.Data) return false;
			return Equals(_unknownFields, other._unknownFields);
		}

		[global::System.Diagnostics.DebuggerNonUserCode]
		public override int GetHashCode()
		{
			// Fields at their default value are skipped, so a message with only default fields
			// hashes to 1 unless it has unknown fields.
			int hash = 1;
			if (Type != 0) hash ^= Type.GetHashCode();
			if (Id.Length != 0) hash ^= Id.GetHashCode();
			if (Uri.Length != 0) hash ^= Uri.GetHashCode();
			if (Headers.Length != 0) hash ^= Headers.GetHashCode();
			if (Data.Length != 0) hash ^= Data.GetHashCode();
			if (_unknownFields != null)
			{
				hash ^= _unknownFields.GetHashCode();
			}
			return hash;
		}

		[global::System.Diagnostics.DebuggerNonUserCode]
		public override string ToString()
		{
			return pb::JsonFormatter.ToDiagnosticString(this);
		}

		[global::System.Diagnostics.DebuggerNonUserCode]
		public void WriteTo(pb::CodedOutputStream output)
		{
			// Each tag is the field number shifted left three bits plus the wire type: Type is
			// 1<<3|0 = 8, and the length-delimited fields 2 to 5 give 18, 26, 34 and 42.
			// Default-valued fields are not written at all.
			if (Type != 0)
			{
				output.WriteRawTag(8);
				output.WriteEnum((int)Type);
			}
			if (Id.Length != 0)
			{
				output.WriteRawTag(18);
				output.WriteString(Id);
			}
			if (Uri.Length != 0)
			{
				output.WriteRawTag(26);
				output.WriteString(Uri);
			}
			if (Headers.Length != 0)
			{
				output.WriteRawTag(34);
				output.WriteBytes(Headers);
			}
			if (Data.Length != 0)
			{
				output.WriteRawTag(42);
				output.WriteBytes(Data);
			}
			if (_unknownFields != null)
			{
				_unknownFields.WriteTo(output);
			}
		}

		[global::System.Diagnostics.DebuggerNonUserCode]
		public int CalculateSize()
		{
			// Every written field costs one tag byte plus its encoded size; for example, a
			// 36-character GUID Id adds 1 + 1 + 36 = 38 bytes, the middle byte being the length
			// prefix.
			int size = 0;
			if (Type != 0)
			{
				size += 1 + pb::CodedOutputStream.ComputeEnumSize((int)Type);
			}
			if (Id.Length != 0)
			{
				size += 1 + pb::CodedOutputStream.ComputeStringSize(Id);
			}
			if (Uri.Length != 0)
			{
				size += 1 + pb::CodedOutputStream.ComputeStringSize(Uri);
			}
			if (Headers.Length != 0)
			{
				size += 1 + pb::CodedOutputStream.ComputeBytesSize(Headers);
			}
			if (Data.Length != 0)
			{
				size += 1 + pb::CodedOutputStream.ComputeBytesSize(Data);
			}
			if (_unknownFields != null)
			{
				size += _unknownFields.CalculateSize();
			}
			return size;
		}

		[global::System.Diagnostics.DebuggerNonUserCode]
		public void MergeFrom(GroundLinkMessage other)
		{
			// Only non-default fields of other overwrite this message, so merging can never clear
			// a field back to empty or zero.
			if (other == null)
			{
				return;
			}
			if (other.Type != 0)
			{
				Type = other.Type;
			}
			if (other.Id.Length != 0)
			{
				Id = other.Id;
			}
			if (other.Uri.Length != 0)
			{
				Uri = other.Uri;
			}
			if (other.Headers.Length != 0)
			{
				Headers = other.Headers;
			}
			if (other.Data.Length != 0)
			{
				Data = other.Data;
			}
			_unknownFields = pb::UnknownFieldSet.MergeFrom(_unknownFields, other._unknownFields);
		}

		[global::System.Diagnostics.DebuggerNonUserCode]
		public void MergeFrom(pb::CodedInputStream input)
		{
			uint tag;
			// ReadTag returns 0 at the end of input, which ends the loop; a repeated tag
			// overwrites the earlier value.
			while ((tag = input.ReadTag()) != 0)
			{
				switch (tag)
				{
					case 8:
						// Assigns the backing field directly, casting the integer read to the enum
						// as is.
						type_ = (GroundLinkMessageType)input.ReadEnum();
						break;
					case 18:
						Id = input.ReadString();
						break;
					case 26:
						Uri = input.ReadString();
						break;
					case 34:
						Headers = input.ReadBytes();
						break;
					case 42:
						Data = input.ReadBytes();
						break;
					default:
						// Unrecognised fields are kept so WriteTo and CalculateSize reproduce
						// them.
						_unknownFields = pb::UnknownFieldSet.MergeFieldFrom(_unknownFields, input);
						break;
				}
			}
		}

		/// <summary>
		/// Creates a request message carrying the given headers and payload.
		/// </summary>
		public static GroundLinkMessage CreateRequest(string uri, ITransportHeaders headers, Stream stream)
		{
			// The Id is a fresh GUID string that a response echoes back through CreateResponse. A
			// null uri becomes empty because the Uri setter rejects null. Setting RawHeaders and
			// DataStream serializes the headers and reads the stream into Data.
			return new GroundLinkMessage
			{
				Type = GroundLinkMessageType.Request,
				Id = Guid.NewGuid().ToString(),
				Uri = uri ?? "",
				RawHeaders = headers,
				DataStream = stream
			};
		}

		/// <summary>
		/// Creates a response message for the given request.
		/// </summary>
		public static GroundLinkMessage CreateResponse(string requestId, ITransportHeaders headers, Stream stream)
		{
			// Uri stays empty, which marks this as neither a test nor an error message.
			return new GroundLinkMessage
			{
				Type = GroundLinkMessageType.Response,
				Id = requestId,
				RawHeaders = headers,
				DataStream = stream
			};
		}

		/// <summary>
		/// Creates a test request with a random payload of the given size.
		/// </summary>
		public static GroundLinkMessage CreateTestMessage(int payloadSizeInBytes)
		{
			// A negative size makes the array allocation throw; zero gives an empty Data, which
			// WriteTo then omits.
			byte[] payload = new byte[payloadSizeInBytes];
			new Random().NextBytes(payload);
			return new GroundLinkMessage
			{
				Type = GroundLinkMessageType.Request,
				Id = Guid.NewGuid().ToString(),
				Uri = TestMessageUri,
				Data = pb::ByteString.CopyFrom(payload)
			};
		}

		public bool IsTestMessage
		{
			get { return Uri == TestMessageUri; }
		}

		/// <summary>
		/// Creates a response that reports an error for the given request.
		/// </summary>
		public static GroundLinkMessage CreateErrorResponseMessage(string requestId, string errorMessage)
		{
			// Empty or null text is replaced, so the receiver gets a non-empty message to throw.
			if (string.IsNullOrEmpty(errorMessage))
			{
				errorMessage = "Unspecified error.";
			}
			// Text is stored as UTF-16, which ThrowIfErrorMessage decodes with the same encoding;
			// for example "Boom" becomes 8 bytes.
			byte[] errorBytes = Encoding.Unicode.GetBytes(errorMessage);
			return new GroundLinkMessage
			{
				Type = GroundLinkMessageType.Response,
				Id = requestId,
				Uri = ErrorMessageUri,
				Data = pb::ByteString.CopyFrom(errorBytes)
			};
		}

		/// <summary>
		/// Throws the carried error if this is an error message.
		/// </summary>
		public void ThrowIfErrorMessage()
		{
			if (IsErrorMessage)
			{
				throw new Exception(Encoding.Unicode.GetString(Data.ToByteArray()));
			}
		}

		public bool IsErrorMessage
		{
			get { return Uri == ErrorMessageUri; }
		}

		/// <summary>
		/// Returns the headers and payload of the message.
		/// </summary>
		public void Unpack(out ITransportHeaders headers, out Stream stream)
		{
			// The error check comes first, so an error response surfaces its message instead of
			// going on to read its empty Headers as transport headers.
			ThrowIfErrorMessage();
			headers = RawHeaders;
			stream = DataStream;
		}

		public Stream DataStream
		{
			// Each read returns a new MemoryStream over a copy of Data, so readers do not share a
			// position.
			get { return new MemoryStream(Data.ToByteArray()); }
			set { Data = pb::ByteString.FromStream(value); }
		}

		private static BinaryFormatter Serializer
		{
			// A new formatter is built on each access, each one carrying the binder below.
			get { return new BinaryFormatter { Binder = new TransportHeadersBinder() }; }
		}

		/// <summary>
		/// Lets the headers bring only the types that transport headers are made of: the headers
		/// with their list or table, its entries and comparers. Any other type is refused.
		/// </summary>
		private sealed class TransportHeadersBinder : SerializationBinder
		{
			private static readonly string[] headerTypes =
			{
				"System.Runtime.Remoting.Channels.TransportHeaders",
				"System.Collections.ArrayList",
				"System.Collections.DictionaryEntry",
				"System.Collections.Hashtable",
				"System.Collections.CaseInsensitiveComparer",
				"System.Collections.CaseInsensitiveHashCodeProvider",
				"System.Globalization.CompareInfo"
			};

			public override Type BindToType(string assemblyName, string typeName)
			{
				// Matching is by exact full type name only. assemblyName is ignored and the name
				// is resolved in the assembly that defines object, where GetType returns null if
				// no such type exists.
				if (Array.IndexOf(headerTypes, typeName) < 0)
					throw new SerializationException("Ground link message headers may not hold " + typeName + ".");
				return typeof(object).Assembly.GetType(typeName);
			}
		}

		public ITransportHeaders RawHeaders
		{
			get
			{
				// Deserializes anew on every read, so each call returns a separate headers object;
				// changes made to it are not stored back unless it is assigned again.
				return (ITransportHeaders)Serializer.Deserialize(new MemoryStream(Headers.ToByteArray()));
			}
			set
			{
				// The formatter output is copied into Headers. Headers holding any type outside
				// the binder's list are still written here, but reading them back throws
				// SerializationException.
				MemoryStream buffer = new MemoryStream();
				Serializer.Serialize(buffer, value);
				Headers = pb::ByteString.CopyFrom(buffer.ToArray());
			}
		}

		/// <summary>
		/// Rebuilds a message from the keys GetObjectData writes; unknown fields are not carried
		/// across this path.
		/// </summary>
		private GroundLinkMessage(SerializationInfo info, StreamingContext context)
		{
			Id = info.GetString("id");
			Type = (GroundLinkMessageType)info.GetValue("type", typeof(GroundLinkMessageType));
			Uri = info.GetString("uri");
			Data = pb::ByteString.CopyFrom((byte[])info.GetValue("data", typeof(byte[])));
			Headers = pb::ByteString.CopyFrom((byte[])info.GetValue("headers", typeof(byte[])));
		}

		/// <summary>
		/// Key names must match those read by the private SerializationInfo constructor.
		/// </summary>
		[SecurityPermission(SecurityAction.Demand, SerializationFormatter = true)]
		public void GetObjectData(SerializationInfo info, StreamingContext context)
		{
			info.AddValue("id", Id);
			info.AddValue("type", Type);
			info.AddValue("uri", Uri);
			info.AddValue("data", Data.ToByteArray());
			info.AddValue("headers", Headers.ToByteArray());
		}

		public static GroundLinkMessage Deserialize(byte[] messageData)
		{
			// Parses protobuf wire format, the form Serialize produces, not the ISerializable
			// form.
			return Parser.ParseFrom(messageData);
		}

		public byte[] Serialize()
		{
			return pb::MessageExtensions.ToByteArray(this);
		}
	}
}
