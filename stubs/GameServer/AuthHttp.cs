// Stand-in for the game's auth server: GET /create_guest and POST /login over HTTP on 127.0.0.1.
// Refusals carry {"desc","code"} with the codes AuthorizationState reads: a client older than the server's
// lowest version, a deleted player, a banned one, and while the server's maintenance schedule is set, both requests
// (503, with the day schedules). The same listener serves what the
// client's config points at beside it: the geo nodes file (/geohosts: "ip latitude longitude" a line, the
// stand-in's own node), the geo service (/geoip: the asker's {"ip","latitude","longitude"}) and the daily
// event (/daily_event/index.json, DailyEvent's DailyEventData, and its image, the blank Assets/DailyEvent/event.png).
using System;
using System.Collections.Generic;
using System.Globalization;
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
		/// <summary>
		/// The client knows no code of a banned player: it shows this one as an unexpected error.
		/// </summary>
		const int UnknownError = -1;
		const int PlayerNotFound = -2;
		const int IncorrectData = -3;
		const int ClientVersionOld = -4;
		const int NotSupportProtocolVersion = -6;
		const int PlayerDeleted = -7;
		const int ServerMaintenance = -100;

		/// <summary>
		/// Where the stand-in's node is, and where the geo service places every client of the loopback address.
		/// </summary>
		const float NodeLatitude = 0, NodeLongitude = 0;
		const string DailyEventImage = "event.png";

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
			string type = "application/json";
			try
			{
				string path = ctx.Request.Url.AbsolutePath.TrimEnd('/');
				if (path == "/geohosts" && ctx.Request.HttpMethod == "GET")
				{
					type = "text/plain";
					body = Encoding.UTF8.GetBytes(string.Format(CultureInfo.InvariantCulture, "{0} {1} {2}\n", Server.Host, NodeLatitude, NodeLongitude));
				}
				else if (path == "/geoip" && ctx.Request.HttpMethod == "GET")
					body = new Dictionary<string, object> { { "ip", ctx.Request.RemoteEndPoint.Address.ToString() }, { "latitude", NodeLatitude }, { "longitude", NodeLongitude } };
				else if (path == "/daily_event/index.json" && ctx.Request.HttpMethod == "GET")
				{
					// Shown each start but the first (no daily limit), with no link.
					body = new Dictionary<string, object>
					{
						{ "Enabled", true }, { "ImageFilename", DailyEventImage }, { "URL", "" }, { "MaxShowCountPerDay", 0 }, { "StatisticTag", "daily_event" },
					};
				}
				else if (path == "/daily_event/" + DailyEventImage && ctx.Request.HttpMethod == "GET")
				{
					type = "image/png";
					body = File.ReadAllBytes(Path.Combine(AppContext.BaseDirectory, "Assets", "DailyEvent", DailyEventImage));
				}
				else if (mServer.Maintenance != null && (path == "/create_guest" || path == "/login"))
				{
					status = 503;
					body = new Dictionary<string, object> { { "desc", "Server maintenance" }, { "code", ServerMaintenance }, { "dayschedules", mServer.Maintenance } };
				}
				else if (path == "/create_guest" && ctx.Request.HttpMethod == "GET")
				{
					Player p = mServer.Players.CreateGuest(ctx.Request.QueryString["device"], mServer.Catalog);
					// playerId not last: the client's HttpTest reads it up to the next comma.
					body = new Dictionary<string, object> { { "playerId", p.Id }, { "sessionId", p.SessionId } };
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

			byte[] bytes = body as byte[] ?? JsonSerializer.SerializeToUtf8Bytes(body);
			ctx.Response.StatusCode = status;
			ctx.Response.ContentType = type;
			ctx.Response.ContentLength64 = bytes.Length;
			ctx.Response.OutputStream.Write(bytes, 0, bytes.Length);
			ctx.Response.Close();
		}

		object Login(string text, out int status)
		{
			status = 403;
			string sessionId, protocol, client;
			try
			{
				using (JsonDocument doc = JsonDocument.Parse(text))
				{
					sessionId = doc.RootElement.GetProperty("sessionId").GetString();
					protocol = doc.RootElement.GetProperty("protocol").GetString();
					client = doc.RootElement.GetProperty("client").GetString();
				}
			}
			catch (Exception)
			{
				status = 400;
				return Error("Incorrect data", IncorrectData);
			}

			if (protocol != ProtocolVersion.PROTOCOL_HASH)
				return Error("Not supported protocol version", NotSupportProtocolVersion);
			if (mServer.MinClientVersion != null && new Version(client) < mServer.MinClientVersion)
				return Error("Client version is old", ClientVersionOld);
			Player p = mServer.Players.BySession(sessionId);
			if (p == null)
				return Error("Player not found", PlayerNotFound);
			if (p.Deleted)
				return Error("Player deleted", PlayerDeleted);
			if (p.BannedUntil > DateTime.UtcNow)
				return Error("Player banned", UnknownError);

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
