/*
 * Wraps an existing WCF fault and passes on its code, reason and detail flag unchanged. The actor
 * is replaced by the absolute URI of the current process's endpoint. The detail is written back as
 * a GFaultDetail.
 */
using System.Xml;
using System.ServiceModel;
using System.ServiceModel.Channels;

using Telvovio.General.WcfInterface;

namespace Telvovio.General.WcfService
{
	/// <summary>
	/// Spécialisation d'une erreur d'un message Wcf.
	/// </summary>
	public class GMessageFault : MessageFault
	{
		/// <summary>
		/// Erreur (sous-jacente) associée au message.
		/// </summary>
		private readonly MessageFault m_oOriginalFault = null;
		/// <summary>
		/// Code d'erreur du message.
		/// </summary>
		public override FaultCode Code { get { return m_oOriginalFault.Code; } }
		/// <summary>
		/// Indique si le message d'erreur est porteur de détails.
		/// </summary>
		public override bool HasDetail { get { return m_oOriginalFault.HasDetail; } } 
		/// <summary>
		/// Code d'erreur interne du message.
		/// </summary>
		public override FaultReason Reason { get { return m_oOriginalFault.Reason; } }
		/// <summary>
		/// URI du point de terminaison à l'origine de l'erreur.
		/// </summary>
		public override string Actor { get { return GWcfServiceUserProcess.Current.EndpointAddress.AbsoluteUri; } }

		/// <summary>
		/// Constructeur par défaut.
		/// </summary>
		/// <param name="originalFault">Erreur associée au message.</param>
		public GMessageFault(MessageFault originalFault)
		{
			// A null source is rejected at once, because every overridden property reads from it.
			if (originalFault == null)
			{
				throw new GArgumentNullException(23200120);
			}

			m_oOriginalFault = originalFault;
		}

		/// <summary>
		/// Traite le contenu des informations de détails de l'erreur d'un message.
		/// </summary>
		/// <param name="writer">Ecrivain de détails d'erreur.</param>
		protected override void OnWriteDetailContents(XmlDictionaryWriter writer)
		{
			// Detail is written only when the wrapped fault has some. It is read back as a
			// GFaultDetail, so the wrapped detail has to be of that kind.
			if (HasDetail)
			{
				GFaultDetail.Write(writer, m_oOriginalFault.GetDetail<GFaultDetail>());
			}
		}
	}
}
