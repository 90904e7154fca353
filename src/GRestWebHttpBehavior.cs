/*
 * Extends WebHttpBehavior so that the custom formatter is used only for operations that use
 * XmlElement. Every other operation keeps the standard web formatters. Request and reply are
 * decided separately, so one operation can have a custom request formatter and a standard reply
 * formatter, or the other way round.
 */
using System;

using System.ServiceModel.Description;
using System.ServiceModel.Dispatcher;
using System.Xml;
using System.ServiceModel;

namespace Telvovio.General.WcfService
{
	/// <summary>
	/// Spécialisation pour gérer des uniquements les opérations attendant le type XmlElement en paramètre d'appel.
	/// </summary>
	public class GRestWebHttpBehavior : WebHttpBehavior, IGObject
	{
		/// <summary>
		/// Crée le moyen de formatter la requête selon la description de l'opération et du point de terminaison.
		/// </summary>
		/// <param name="operation">Description de l'opération Wcf.</param>
		/// <param name="endpoint">Point de terminaison Wcf.</param>
		/// <returns>Le formatter créé s'il répond aux critères de l'opération, le principal sinon.</returns>
		protected override IDispatchMessageFormatter GetRequestDispatchFormatter(OperationDescription operation, ServiceEndpoint endpoint)
		{
			// Ce formatter est uniquement actif pour UN paramètre de type XmlElement.
			if (operation.Messages[0].Body.Parts.Count == 1 && operation.Messages[0].Body.Parts[0].Type == typeof(XmlElement))
			{
				// The request is the first message. The custom formatter is chosen only when that
				// message has exactly one body part and the part is an XmlElement. A second
				// parameter of any type makes the operation fall back to the standard formatter.
				return new GRestDispatchMessageFormatter();
			}
			// For any other request shape, the standard WebHttpBehavior formatter is used.
			return base.GetRequestDispatchFormatter(operation, endpoint);
		}

		/// <summary>
		/// Crée le moyen de formatter la réponse selon la description de l'opération et du point de terminaison.
		/// </summary>
		/// <param name="operation">Description de l'opération Wcf.</param>
		/// <param name="endpoint">Point de terminaison Wcf.</param>
		/// <returns>Le formatter créé s'il répond aux critères de l'opération, le principal sinon.</returns>
		protected override IDispatchMessageFormatter GetReplyDispatchFormatter(OperationDescription operation, ServiceEndpoint endpoint)
		{
			// Ce formatter est uniquement actif si le résultat est de type XmlElement.
			if (operation.Messages.Count > 1 && operation.Messages[1].Body.ReturnValue.Type == typeof(XmlElement))
			{
				// A second message exists only for operations that have a reply. When it does, the
				// custom formatter is chosen only if the return type is exactly XmlElement.
				return new GRestDispatchMessageFormatter();
			}
			// One-way operations and operations with other return types use the standard reply
			// formatter.
			return base.GetReplyDispatchFormatter(operation, endpoint);
		}
	}
}
