/*
 * Builds a POST request to the base URL joined with the command, sending the JSON string as the
 * body.
 */
using System.Text;
using System.Collections.Generic;

namespace HttpClient
{
	internal class RequestPOST : RequestBase
	{
		public string jsonData;
		public RequestPOST(string command, System.Action<IResponse> callback, string jsonData) : base(command, callback)
		{
			this.jsonData = jsonData;
		}

		public override UnityEngine.WWW getProvider (string url)
		{
			url = RequestBase.concatUrl (url, this.command);
			// UTF-8 encoding keeps any non-ASCII character in the body intact.
			var bytes = Encoding.UTF8.GetBytes(jsonData.ToCharArray ());
			
			Log.d ("POST {0}  {1}", url, jsonData);
			Dictionary<string, string> headers = new Dictionary<string, string>();
			// The Content-Type header marks the body as JSON for the server.
			headers.Add("Content-Type", "application/json");
			return new UnityEngine.WWW(url, bytes, headers);
		}
	}
}
