using System.Collections.Generic;
using System.Text;

namespace HttpClient
{
	internal class RequestGET : RequestBase
	{
		public Dictionary<string, object> param;
		public RequestGET(string command, System.Action<IResponse> callback, Dictionary<string, object> param) : base(command, callback)
		{
			this.param = param;
		}
		
		public override UnityEngine.WWW getProvider (string url)
		{
			url = RequestBase.concatUrl (url, this.command);
			var getParamStr = getParams(param);
			string fullUrl = url + getParamStr;

			Log.d("GET " + fullUrl);
			return new UnityEngine.WWW(fullUrl);
		}

		string getParams(Dictionary<string, object> param)
		{
			if (param == null || param.Count == 0)
				return string.Empty;

			StringBuilder stb = new StringBuilder();
			stb.Append('?');
			bool first = false;
			// The flag turns true after the first pair, so '&' separates only the later ones. For
			// example, {a:1, b:2} gives "?a=1&b=2" in enumeration order.
			foreach (var keyValuePair in param)
			{
				if (first) stb.Append('&');
				stb.Append(keyValuePair.Key);
				stb.Append('=');
				stb.Append(keyValuePair.Value);
				first = true;
			}

			return stb.ToString();
		}
	}
}
