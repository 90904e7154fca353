/*
 * Connects WCF operations that take or return an XmlElement to request and response data kept on
 * the current GWcfServiceUserProcess. On the way in, the message body is ignored and the
 * operation's single parameter is filled from the process's RestRequestData. On the way out, the
 * result is validated, transformed and turned into a message by that same process object. The
 * formatter therefore keeps no state of its own and depends on the process being set up for the
 * current call.
 */
using System;

using System.ServiceModel.Dispatcher;
using System.ServiceModel.Channels;
using System.Xml;

namespace Telvovio.General.WcfService
{
	/// <summary>
	/// Spécialisation pour le formattage d'un message Wcf de type XmlElement.
	/// </summary>
	class GRestDispatchMessageFormatter : IDispatchMessageFormatter
	{
		#region IDispatchMessageFormatter Membres

		/// <summary>
		/// Désérialise la requête (message Wcf vers paramètres Wcf).
		/// </summary>
		/// <param name="message">Message Wcf.</param>
		/// <param name="parameters">Paramètres Wcf.</param>
		public void DeserializeRequest(Message message, Object[] parameters)
		{
			// Ce formatter est seulement actif pour un paramètre de type XmlElement.
			if (parameters != null && parameters.Length == 1)
			{
				// Only calls with exactly one parameter reach this point.
				GWcfServiceUserProcess oProcess = GWcfServiceUserProcess.Current;
				// If the process is not initialized or holds no data, the parameter keeps its
				// default value, usually null.
				if (oProcess.IsInitialized && oProcess.RestRequestData != null)
				{
					// Le contenu du message est affecté au paramètre.
					parameters[0] = oProcess.RestRequestData;
				}
			}
		}

		/// <summary>
		/// Sérialise la réponse (paramètres Wcf vers message Wcf).
		/// </summary>
		/// <param name="messageVersion">Version Soap du message Wcf.</param>
		/// <param name="parameters">Paramètres Wcf.</param>
		/// <param name="result">Résultat des paramètres.</param>
		/// <returns>Message Wcf.</returns>
		public Message SerializeReply(MessageVersion messageVersion, Object[] parameters, Object result)
		{
			// A result that is not an XmlElement is passed as null to all three steps below.
			GWcfServiceUserProcess oProcess = GWcfServiceUserProcess.Current;
			// Validation is skipped for a process that is not initialized, but the transformation
			// and message creation below still run.
			if (oProcess.IsInitialized)
			{
				// Validation des données de réponse (si une gestion a été positionnée sur le processus Wcf client).
				oProcess.ValidateRestResponseData(result as XmlElement);
			}

			// Transformation des données (si une transformation a été positionnée sur le processus Wcf client).
			XmlElement oResponseElement = oProcess.TransformRestResponseData(result as XmlElement);
			// Le contenu du résultat est transformé en message.
			return oProcess.CreateRestResponseMessage(oResponseElement);
		}

		#endregion
	}
}
