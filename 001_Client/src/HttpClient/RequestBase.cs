/*
 * Base for HTTP requests that carry a command path and a reply callback. Subclasses build the
 * Unity WWW object for a base URL, and concatUrl joins URL pieces with single slashes.
 */
using System.Text;
using System;
using UnityEngine;

namespace HttpClient
{
	public abstract class RequestBase
	{
		public string command;
		public Action<IResponse> callback = null;
		
		public abstract WWW getProvider(string url);
		
		public RequestBase(string command, Action<IResponse> callback)
		{
			this.command = command;
			this.callback = callback;
		}
		
		public static string concatUrl(string url, params string[] args)
		{
			if (args == null || args.Length == 0)
			{
				return url.Trim('/');
			}

			StringBuilder stb = new StringBuilder(url);
			if (!url.EndsWith("/"))
			{
				stb.Append("/");
			}
			foreach(string arg in args)
			{
				var tmp = arg.Trim(new char[]{'/', ' '});
				if (tmp.Length == 0)
					continue;
				stb.Append(tmp);
				stb.Append("/");
			}
			return stb.ToString().Trim('/');
		}
	}
}
