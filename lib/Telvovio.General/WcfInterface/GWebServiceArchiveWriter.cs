using System.IO;
using System.Text;
using System.Xml;

namespace Telvovio.General.WcfInterface {
	/// <summary>
	/// XML writer of the message archive. Without binary data archiving, base64 content is left out and a note of its
	/// length stands in its place.
	/// </summary>
	public class GWebServiceArchiveWriter : XmlTextWriter {
		private readonly bool m_bArchiveBinaryData;
		private long m_nOmittedBytes;

		/// <summary>A writer to the file <paramref name="filePath"/>.</summary>
		public GWebServiceArchiveWriter(string filePath, Encoding encoding, bool archiveBinaryData) : base(filePath, encoding) {
			m_bArchiveBinaryData = archiveBinaryData;
		}

		/// <summary>A writer to <paramref name="writer"/>.</summary>
		public GWebServiceArchiveWriter(StringWriter writer, bool archiveBinaryData) : base(writer) {
			m_bArchiveBinaryData = archiveBinaryData;
		}

		/// <summary>Writes base64 content, or only counts it when binary data is not archived.</summary>
		public override void WriteBase64(byte[] buffer, int index, int count) {
			if (m_bArchiveBinaryData)
				base.WriteBase64(buffer, index, count);
			else
				m_nOmittedBytes += count;
		}

		/// <summary>Ends the element (after the note of left-out binary data).</summary>
		public override void WriteEndElement() {
			WriteOmittedNote();
			base.WriteEndElement();
		}

		/// <summary>Ends the element with a full end tag (after the note of left-out binary data).</summary>
		public override void WriteFullEndElement() {
			WriteOmittedNote();
			base.WriteFullEndElement();
		}

		private void WriteOmittedNote() {
			if (m_nOmittedBytes > 0) {
				long count = m_nOmittedBytes;
				m_nOmittedBytes = 0;
				base.WriteString(string.Format("[binary data of {0} bytes not archived]", count));
			}
		}
	}
}
