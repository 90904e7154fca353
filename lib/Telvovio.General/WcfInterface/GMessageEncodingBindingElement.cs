using System.ServiceModel.Channels;
using System.ServiceModel.Description;

namespace Telvovio.General.WcfInterface {
	/// <summary>
	/// Binding element of <see cref="GMessageEncoder"/>: the web encoder in REST mode, MTOM when asked, text (SOAP 1.1) otherwise.
	/// </summary>
	public class GMessageEncodingBindingElement : MessageEncodingBindingElement, IWsdlExportExtension, IPolicyExportExtension {
		private readonly MessageEncodingBindingElement m_oInner;
		private readonly bool m_bIsClient;
		private readonly bool m_bArchiveRawData;
		private readonly string m_sArchivePath;
		private readonly bool m_bUseMtom;
		private readonly string m_sMtomPath;

		/// <summary>
		/// The element of a service (or with <paramref name="isClient"/> of a client): raw copies of the messages are kept with
		/// <paramref name="archiveRawData"/> and an <paramref name="archivePath"/>; MTOM requests are buffered in temp files
		/// with an <paramref name="mtomPath"/>; <paramref name="maxMessageSize"/> (0: default) bounds the MTOM buffer.
		/// </summary>
		public GMessageEncodingBindingElement(bool restMode, bool isClient, bool archiveRawData, string archivePath, int maxMessageSize, bool useMtom, string mtomPath) {
			m_oInner = GWcfCommon.CreateEncodingElement(restMode, useMtom && !restMode, maxMessageSize);
			m_bIsClient = isClient;
			m_bArchiveRawData = archiveRawData;
			m_sArchivePath = archivePath;
			m_bUseMtom = useMtom && !restMode;
			m_sMtomPath = mtomPath;
		}

		private GMessageEncodingBindingElement(GMessageEncodingBindingElement other) {
			m_oInner = (MessageEncodingBindingElement)other.m_oInner.Clone();
			m_bIsClient = other.m_bIsClient;
			m_bArchiveRawData = other.m_bArchiveRawData;
			m_sArchivePath = other.m_sArchivePath;
			m_bUseMtom = other.m_bUseMtom;
			m_sMtomPath = other.m_sMtomPath;
		}

		/// <summary>Message version of the inner encoder.</summary>
		public override MessageVersion MessageVersion {
			get => m_oInner.MessageVersion;
			set => m_oInner.MessageVersion = value;
		}

		/// <summary>A copy of this element.</summary>
		public override BindingElement Clone() => new GMessageEncodingBindingElement(this);

		/// <summary>The factory of a <see cref="GMessageEncoder"/> over the inner encoder.</summary>
		public override MessageEncoderFactory CreateMessageEncoderFactory() =>
			new GMessageEncoderFactory(new GMessageEncoder(m_oInner.CreateMessageEncoderFactory().Encoder, m_bIsClient, m_bArchiveRawData, m_sArchivePath, m_bUseMtom, m_sMtomPath));

		/// <summary>The property of the inner element.</summary>
		public override T GetProperty<T>(BindingContext context) => m_oInner.GetProperty<T>(context);

		/// <summary>Registers this encoder and builds the inner channel factory.</summary>
		public override IChannelFactory<TChannel> BuildChannelFactory<TChannel>(BindingContext context) {
			context.BindingParameters.Add(this);
			return context.BuildInnerChannelFactory<TChannel>();
		}

		/// <summary>Whether the inner channel factory can be built.</summary>
		public override bool CanBuildChannelFactory<TChannel>(BindingContext context) => context.CanBuildInnerChannelFactory<TChannel>();

		/// <summary>Registers this encoder and builds the inner channel listener.</summary>
		public override IChannelListener<TChannel> BuildChannelListener<TChannel>(BindingContext context) {
			context.BindingParameters.Add(this);
			return context.BuildInnerChannelListener<TChannel>();
		}

		/// <summary>Whether the inner channel listener can be built.</summary>
		public override bool CanBuildChannelListener<TChannel>(BindingContext context) => context.CanBuildInnerChannelListener<TChannel>();

		void IWsdlExportExtension.ExportContract(WsdlExporter exporter, WsdlContractConversionContext context) => (m_oInner as IWsdlExportExtension)?.ExportContract(exporter, context);

		void IWsdlExportExtension.ExportEndpoint(WsdlExporter exporter, WsdlEndpointConversionContext context) => (m_oInner as IWsdlExportExtension)?.ExportEndpoint(exporter, context);

		void IPolicyExportExtension.ExportPolicy(MetadataExporter exporter, PolicyConversionContext context) => (m_oInner as IPolicyExportExtension)?.ExportPolicy(exporter, context);

		private class GMessageEncoderFactory : MessageEncoderFactory {
			private readonly MessageEncoder m_oEncoder;
			public GMessageEncoderFactory(MessageEncoder encoder) {
				m_oEncoder = encoder;
			}
			public override MessageEncoder Encoder => m_oEncoder;
			public override MessageVersion MessageVersion => m_oEncoder.MessageVersion;
		}
	}
}
