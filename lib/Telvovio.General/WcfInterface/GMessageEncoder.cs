using System;
using System.Collections.Generic;
using System.IO;
using System.ServiceModel.Channels;

namespace Telvovio.General.WcfInterface {
	/// <summary>
	/// Message encoder over the web, text or MTOM encoder that keeps raw copies of the messages: the raw request goes to a
	/// registered temp file named by the message property <see cref="RawRequestFile"/>; a reply carrying the property
	/// <see cref="RawResponseFile"/> is also written raw to the file it names. With an MTOM files path, an MTOM request is read
	/// from a registered temp file instead of memory. The temp files are listed in the message property "TempFiles"
	/// (List&lt;GTempFile&gt;). A client encoder swaps the two properties (it reads responses and writes requests).
	/// </summary>
	public class GMessageEncoder : MessageEncoder {
		private readonly MessageEncoder m_oInner;
		private readonly bool m_bIsClient;
		private readonly bool m_bArchiveRawData;
		private readonly bool m_bBufferMtom;
		private readonly bool m_bMonoWeb;

		/// <summary>Name of the message property with the path of the raw request file.</summary>
		public static string RawRequestFile => "RawRequestFile";
		/// <summary>Name of the message property with the path where the raw response is written.</summary>
		public static string RawResponseFile => "RawResponseFile";

		/// <summary>An encoder over <paramref name="inner"/>; see GMessageEncodingBindingElement for the arguments.</summary>
		internal GMessageEncoder(MessageEncoder inner, bool isClient, bool archiveRawData, string archivePath, bool useMtom, string mtomPath) {
			m_oInner = inner;
			m_bIsClient = isClient;
			m_bArchiveRawData = archiveRawData && !string.IsNullOrEmpty(archivePath);
			m_bBufferMtom = useMtom && !string.IsNullOrEmpty(mtomPath);
			m_bMonoWeb = !isClient && inner.MessageVersion == MessageVersion.None && Type.GetType("Mono.Runtime") != null;
		}

		/// <summary>Content type of the inner encoder.</summary>
		public override string ContentType => m_oInner.ContentType;
		/// <summary>Media type of the inner encoder.</summary>
		public override string MediaType => m_oInner.MediaType;
		/// <summary>Message version of the inner encoder.</summary>
		public override MessageVersion MessageVersion => m_oInner.MessageVersion;
		/// <summary>Whether the inner encoder supports <paramref name="contentType"/>.</summary>
		public override bool IsContentTypeSupported(string contentType) => m_oInner.IsContentTypeSupported(contentType);
		/// <summary>The property of the inner encoder.</summary>
		public override T GetProperty<T>() => m_oInner.GetProperty<T>();

		/// <summary>Reads a buffered message, keeping its raw copy as asked.</summary>
		public override Message ReadMessage(ArraySegment<byte> buffer, BufferManager bufferManager, string contentType) {
			bool bufferToFile = IsMtomToFile(contentType);
			if (!m_bArchiveRawData && !bufferToFile)
				return m_oInner.ReadMessage(buffer, bufferManager, contentType);
			string file = WriteTempFile(stream => stream.Write(buffer.Array, buffer.Offset, buffer.Count));
			if (!bufferToFile)
				return SetProperties(m_oInner.ReadMessage(buffer, bufferManager, contentType), file);
			bufferManager.ReturnBuffer(buffer.Array);
			return SetProperties(m_oInner.ReadMessage(OpenTempFile(file), int.MaxValue, contentType), file);
		}

		/// <summary>Reads a streamed message, keeping its raw copy as asked.</summary>
		public override Message ReadMessage(Stream stream, int maxSizeOfHeaders, string contentType) {
			return m_bMonoWeb ? ReadMonoWebMessage(stream, maxSizeOfHeaders, contentType) : ReadStreamedMessage(stream, maxSizeOfHeaders, contentType);
		}

		// Mono 6.8 differs from .NET in three ways here: it hands an empty web request to the encoder too (.NET makes an
		// empty message of it itself); its web encoder throws for a body it cannot read, which stops Mono's listener or
		// ends the process; and its raw body (other content types) is a placeholder text where .NET's is the element
		// "Binary" holding the bytes in base64. So there an empty body gives an empty message, and a raw body, or one the
		// encoder refuses, is given as .NET gives a raw body.
		private Message ReadMonoWebMessage(Stream stream, int maxSizeOfHeaders, string contentType) {
			byte[] body;
			using (MemoryStream memory = new MemoryStream()) {
				stream.CopyTo(memory);
				body = memory.ToArray();
			}
			if (body.Length == 0)
				return Message.CreateMessage(MessageVersion.None, (string)null);
			Message message;
			try {
				message = ReadStreamedMessage(new MemoryStream(body), maxSizeOfHeaders, contentType);
			} catch (Exception) {
				message = ReadStreamedMessage(new MemoryStream(body), maxSizeOfHeaders, "application/octet-stream");
			}
			if (!message.Properties.TryGetValue(WebBodyFormatMessageProperty.Name, out object format) || ((WebBodyFormatMessageProperty)format).Format != WebContentFormat.Raw)
				return message;
			Message binary = Message.CreateMessage(MessageVersion.None, null, new BinaryBodyWriter(body));
			binary.Properties.CopyProperties(message.Properties);
			return binary;
		}

		private class BinaryBodyWriter : BodyWriter {
			private readonly byte[] m_aBody;

			public BinaryBodyWriter(byte[] body) : base(true) {
				m_aBody = body;
			}

			protected override void OnWriteBodyContents(System.Xml.XmlDictionaryWriter writer) {
				writer.WriteStartElement("Binary");
				writer.WriteBase64(m_aBody, 0, m_aBody.Length);
				writer.WriteEndElement();
			}
		}

		private Message ReadStreamedMessage(Stream stream, int maxSizeOfHeaders, string contentType) {
			if (!m_bArchiveRawData && !IsMtomToFile(contentType))
				return m_oInner.ReadMessage(stream, maxSizeOfHeaders, contentType);
			string file = WriteTempFile(stream.CopyTo);
			return SetProperties(m_oInner.ReadMessage(OpenTempFile(file), maxSizeOfHeaders, contentType), file);
		}

		/// <summary>Writes a buffered message, and its raw copy when the message names a file.</summary>
		public override ArraySegment<byte> WriteMessage(Message message, int maxMessageSize, BufferManager bufferManager, int messageOffset) {
			string rawFile = GetRawFile(message);
			ArraySegment<byte> result = m_oInner.WriteMessage(message, maxMessageSize, bufferManager, messageOffset);
			if (rawFile != null)
				using (FileStream file = new FileStream(rawFile, FileMode.Create, FileAccess.Write))
					file.Write(result.Array, result.Offset, result.Count);
			return result;
		}

		/// <summary>Writes a streamed message, and its raw copy when the message names a file.</summary>
		public override void WriteMessage(Message message, Stream stream) {
			string rawFile = GetRawFile(message);
			if (rawFile == null) {
				m_oInner.WriteMessage(message, stream);
				return;
			}
			using (MemoryStream memory = new MemoryStream()) {
				m_oInner.WriteMessage(message, memory);
				File.WriteAllBytes(rawFile, memory.ToArray());
				memory.Position = 0;
				memory.CopyTo(stream);
			}
		}

		private bool IsMtomToFile(string contentType) => m_bBufferMtom && contentType != null && contentType.StartsWith("multipart/related", StringComparison.OrdinalIgnoreCase);

		private static string WriteTempFile(Action<Stream> write) {
			string file = GTempFiles.CreateRegisteredTempFile();
			using (FileStream stream = new FileStream(file, FileMode.Create, FileAccess.Write))
				write(stream);
			return file;
		}

		// FileShare.Delete lets the process move the raw request file into the archive while the message still reads it.
		private static Stream OpenTempFile(string file) => new FileStream(file, FileMode.Open, FileAccess.Read, FileShare.Read | FileShare.Delete);

		private Message SetProperties(Message message, string file) {
			if (m_bArchiveRawData)
				message.Properties[m_bIsClient ? RawResponseFile : RawRequestFile] = file;
			message.Properties["TempFiles"] = new List<GTempFile> { new GTempFile(file) };
			return message;
		}

		private string GetRawFile(Message message) {
			string property = m_bIsClient ? RawRequestFile : RawResponseFile;
			return message.Properties.TryGetValue(property, out object file) && file is string path && path != string.Empty ? path : null;
		}
	}
}
