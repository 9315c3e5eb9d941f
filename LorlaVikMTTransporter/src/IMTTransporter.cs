/*
 * Declares a session-bound service contract in which JSON requests and responses go one way and
 * JSON notifications come back through the callback.
 */
using System.ServiceModel;
namespace LorlaVik.MTTransporter
{
	[ServiceContract(Namespace = "http://LorlaVik.MTTransporter",
	                 SessionMode = SessionMode.Required,
					 CallbackContract = typeof(IMTTransporterCallback))]
	public interface IMTTransporter
	{
		[OperationContract()]
        bool Invoke(string jsonRequest, ref string jsonResponse);
	}

	public interface IMTTransporterCallback : IClientChannel
	{
		/// <summary>
		/// One-way, so the service does not wait for the client to handle a notification.
		/// </summary>
		[OperationContract(IsOneWay = true)]
		void Notify(string jsonNotification);
	}
}
