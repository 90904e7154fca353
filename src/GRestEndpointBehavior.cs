/*
 * Gives every contract operation that has no WebGet or WebInvoke attribute a default REST mapping,
 * so the operation can also be called over HTTP with JSON. Operations that already declare one of
 * these attributes are left as they are. Because of that, an operation never ends up with two web
 * mappings.
 */
using System;
using System.ServiceModel.Channels;
using System.ServiceModel.Description;
using System.ServiceModel.Dispatcher;
using System.Xml;

namespace Telvovio.General.WcfService
{
	// "REST" ajoute un nouveau comportement aux opérations Wcf pour spécifier le type de message SOAP ou XmlElement (ce dernier pour REST: GET, application/json)

	/// <summary>
	/// Spécialisation pour gérer les opérations en paramètre de type XmlElement (équivalant à REST: GET, application/json).
	/// </summary>
	public class GRestEndpointBehavior : IEndpointBehavior, IGObject
	{
		#region IEndpointBehavior Membres

		/// <summary>
		/// Implémente la communication des données binaires avec les liaisons du point de terminaison. (non utilisé ici).
		/// </summary>
		/// <param name="endpoint">Point de terminaison Wcf.</param>
		/// <param name="bindingParameters">Collection des paramètres de liaison.</param>
		public void AddBindingParameters(ServiceEndpoint endpoint, BindingParameterCollection bindingParameters) { }

		/// <summary>
		/// Implémente l'envoi et la réception du traitement de messages sur un client avec le point de terminaison. (non utilisé ici).
		/// </summary>
		/// <param name="endpoint">Point de terminaison Wcf.</param>
		/// <param name="clientRuntime">Environnement utilisé par le client du service Wcf.</param>
		public void ApplyClientBehavior(ServiceEndpoint endpoint, ClientRuntime clientRuntime) { }

		/// <summary>
		/// Ajoute un traitement des opérations du point de terminaison pour permettre un traitement de type REST (GET, application/json).
		/// </summary>
		/// <param name="endpoint">Point de terminaison Wcf.</param>
		/// <param name="endpointDispatcher">Traitement des messages entrant.</param>
		public void ApplyDispatchBehavior(ServiceEndpoint endpoint, EndpointDispatcher endpointDispatcher)
		{
			// Each operation is checked on its own. An endpoint can therefore mix operations that
			// have explicit mappings with operations that get the default mapping.
			foreach (OperationDescription op in endpoint.Contract.Operations)
			{
				// Dans cette implémentation il n'est pas possible de gérer des opérations ne spécifiant pas le type REST explicitement, il ne peut pas y avoir de duplicate entre applyDispatchBehavior et WebHttpBehavior (service pur POST ou pur REST: GET+POST).
				if (op.Behaviors.Find<System.ServiceModel.Web.WebGetAttribute>() == null && op.Behaviors.Find<System.ServiceModel.Web.WebInvokeAttribute>() == null)
				{
					// cf: http://stackoverflow.com/questions/10722493/wcf-rest-get-with-request-body
					System.ServiceModel.Web.WebInvokeAttribute webInvoke = new System.ServiceModel.Web.WebInvokeAttribute();
					// POST is needed because the input travels in the request body, and GET cannot
					// carry a body.
					webInvoke.Method = "POST";	// Ne peut pas passer par un GET, GET autorise ou non ne peut pas prendre de données en entrée en corps de message.
					// The path is the operation name after a fixed prefix. For example, an
					// operation named GetUser is reached at json/GetUser relative to the endpoint
					// address.
					webInvoke.UriTemplate = "json/" + op.Name;
					// This declares the JSON content type. For operations that take an XmlElement,
					// GRestDispatchMessageFormatter reads the content rather than the standard
					// JSON formatter.
					webInvoke.RequestFormat = System.ServiceModel.Web.WebMessageFormat.Json;	// Pour le body d'un message, GRestDispatchMessageFormatter s'en charge (lit direct le contenu mais type application/json)
					// This declares a JSON reply. For operations that return an XmlElement,
					// GRestDispatchMessageFormatter builds the reply.
					webInvoke.ResponseFormat = System.ServiceModel.Web.WebMessageFormat.Json;	// Pour le body d'un message, GRestDispatchMessageFormatter s'en charge (écrit direct le contenu mais type application/json)
					// With the wrapped style, the body is wrapped in an element named after the
					// operation instead of being a bare value.
					webInvoke.BodyStyle = System.ServiceModel.Web.WebMessageBodyStyle.Wrapped;

					// The attribute is added to the operation's own behaviors, so every later
					// reader of this operation description sees it.
					op.Behaviors.Add(webInvoke);
				}
			}
		}


		/// <summary>
		/// Vérifie si ce point de terminaison respecte des conditions. (non utilisé ici).
		/// </summary>
		/// <param name="endpoint">Point de terminaison Wcf.</param>
		public void Validate(ServiceEndpoint endpoint) { }

		#endregion
	}
}
