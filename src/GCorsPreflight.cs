/*
 * Carries the request headers a caller sent with a CORS preflight call, so code handling the same
 * operation can read them later. It implements IExtension<OperationContext>, so an instance can be
 * placed in an OperationContext's Extensions collection and lives as long as that context. Attach
 * and Detach are empty, so adding or removing the object has no side effects. The headers are
 * fixed at construction and never change afterwards.
 */
using System.ServiceModel;

namespace Telvovio.General.WcfService
{
	// ATTENTION: Cette classe ne pourrait être considérée que lors du traitement d'un message Get. Pour Post, JSON, la gestion doit passer par une gestion particulière qui serait à produire.
	// Dans la mesure où il faudrait faire un Server à la place du service Web avant pour gérer ce traitement alors il est choisi de ne pas gérer cela, fonctionne très bien aussi.
	// cf. WcfInterface GCorsDataContractFormatAttribute

	/// <summary>
	/// Spécialisation pour gérer le pré-contrôle CORS lors d'un appel provenant d'une machine (via navigateur Web).
	/// </summary>
	public class GCorsPreflight : IExtension<OperationContext>, IGObject
	{
		/// <summary>
		/// Entêtes des requêtes (qui contrôlent les entêtes disponibles ou non, telles qu'elles sont transmises par l'appelant.
		/// </summary>
		private readonly string m_sRequestHeaders;
		/// <summary>
		/// Récupère les entêtes des requêtes (qui contrôlent les entêtes disponibles ou non, telles qu'elles sont transmises par l'appelant.
		/// </summary>
		public string RequestHeaders
		{
			// A null value from the constructor is reported as an empty string, so readers never
			// have to check for null.
			get { return m_sRequestHeaders ?? string.Empty; }
		}

		/// <summary>
		/// Constructeur par défaut.
		/// </summary>
		/// <param name="requestHeaders">Entêtes des requêtes (qui contrôlent les entêtes disponibles ou non, telles qu'elles sont transmises par l'appelant.</param>
		public GCorsPreflight (string requestHeaders) { m_sRequestHeaders= requestHeaders; }

		#region implements IExtension<OperationContext>

		/// <summary>
		/// Attache à un contexte d'opération.
		/// </summary>
		/// <param name="owner">Opération attachée.</param>
		public void Attach(OperationContext owner) { }

		/// <summary>
		/// Détache d'un contexte d'opération.
		/// </summary>
		/// <param name="owner">Opération détachée.</param>
		public void Detach(OperationContext owner) { }

		#endregion
	}
}
