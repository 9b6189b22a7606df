// Stand-in for the game's auth server: GET /create_guest and POST /login over HTTP on 127.0.0.1.
// Refusals carry {"desc","code"} with the codes AuthorizationState reads.
using System;
using System.Collections.Generic;
using System.IO;
using System.Net;
using System.Text;
using System.Text.Json;
using System.Threading;
using Network.Core;

namespace GameServer
{
	public class AuthHttp
	{
		const int PlayerNotFound = -2;
		const int IncorrectData = -3;
		const int NotSupportProtocolVersion = -6;

		readonly Server mServer;
		readonly HttpListener mListener = new HttpListener();

		public AuthHttp(Server server)
		{
			mServer = server;
			// Both names of the loopback address, as the client's settings may give either.
			mListener.Prefixes.Add(string.Format("http://{0}:{1}/", Server.Host, server.HttpPort));
			mListener.Prefixes.Add(string.Format("http://localhost:{0}/", server.HttpPort));
		}

		public void Start()
		{
			mListener.Start();
			new Thread(Loop) { IsBackground = true, Name = "AuthHttp" }.Start();
		}

		public void Stop()
		{
			mListener.Close();
		}

		void Loop()
		{
			while (true)
			{
				HttpListenerContext ctx;
				try
				{
					ctx = mListener.GetContext();
				}
				catch (Exception)
				{
					return;
				}
				ThreadPool.QueueUserWorkItem(_ => Handle(ctx));
			}
		}

		void Handle(HttpListenerContext ctx)
		{
			int status = 200;
			object body;
			try
			{
				string path = ctx.Request.Url.AbsolutePath.TrimEnd('/');
				if (path == "/create_guest" && ctx.Request.HttpMethod == "GET")
				{
					Player p = mServer.Players.CreateGuest(ctx.Request.QueryString["device"], mServer.Catalog);
					body = new Dictionary<string, object> { { "sessionId", p.SessionId }, { "playerId", p.Id } };
				}
				else if (path == "/login" && ctx.Request.HttpMethod == "POST")
				{
					string text = new StreamReader(ctx.Request.InputStream, Encoding.UTF8).ReadToEnd();
					body = Login(text, out status);
				}
				else
				{
					status = 404;
					body = Error("Not found", IncorrectData);
				}
			}
			catch (Exception e)
			{
				Console.Error.WriteLine("Auth: {0}", e);
				status = 500;
				body = Error(e.Message, -1);
			}

			byte[] bytes = JsonSerializer.SerializeToUtf8Bytes(body);
			ctx.Response.StatusCode = status;
			ctx.Response.ContentType = "application/json";
			ctx.Response.ContentLength64 = bytes.Length;
			ctx.Response.OutputStream.Write(bytes, 0, bytes.Length);
			ctx.Response.Close();
		}

		object Login(string text, out int status)
		{
			status = 403;
			string sessionId, protocol;
			try
			{
				using (JsonDocument doc = JsonDocument.Parse(text))
				{
					sessionId = doc.RootElement.GetProperty("sessionId").GetString();
					protocol = doc.RootElement.GetProperty("protocol").GetString();
				}
			}
			catch (Exception)
			{
				status = 400;
				return Error("Incorrect data", IncorrectData);
			}

			if (protocol != ProtocolVersion.PROTOCOL_HASH)
				return Error("Not supported protocol version", NotSupportProtocolVersion);
			Player p = mServer.Players.BySession(sessionId);
			if (p == null)
				return Error("Player not found", PlayerNotFound);

			lock (mServer.Players.Sync)
				p.Key = Players.NewSecret();
			status = 200;
			return new Dictionary<string, object>
			{
				{ "host", Server.Host }, { "port", mServer.MetaPort }, { "srv", mServer.MetaApplication }, { "key", p.Key },
			};
		}

		static object Error(string desc, int code)
		{
			return new Dictionary<string, object> { { "desc", desc }, { "code", code } };
		}
	}
}
