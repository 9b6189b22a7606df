using System.Collections.Generic;

namespace HttpClient
{
	/// <summary>
	/// Queues requests to the auth server; the callback gets the response.
	/// </summary>
	public interface IHttpClient
	{
		void sendPOST(string command, string jsonData, System.Action<IResponse> callback);
		void sendGET(string command, Dictionary<string, object> param, System.Action<IResponse> callback);
	}
}
