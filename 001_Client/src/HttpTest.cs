/*
 * Debug screen of buttons that drives the server by hand. HTTP calls create a guest and log in,
 * and the other buttons send battle, statistics, admin and player queries over the meta network
 * and log the replies. The steps depend on order: the guest reply stores the session id and player
 * id, and the login request sends that session id. The login reply then creates the meta network
 * for that player id and connects it to the front server named in the reply. MetaNetwork.SendQuery
 * returns null while not connected, so the query buttons rely on that connection.
 */
using System;
using System.Collections;
using System.Collections.Generic;
using UnityEngine;
using Facebook.MiniJSON;
using HttpClient;

using Common.MetaGame;
using Network;
using Shared.Protocol;
using Shared.Battle;

public class HttpTest : MonoBehaviour, Network.Client.INetworkResponseListener
{
	/// <summary>
	/// Player id parsed from the create-guest reply; the login reply uses it to create the meta
	/// network.
	/// </summary>
	int pid;
	/// <summary>
	/// Session id from the create-guest reply, sent in the login JSON; it stays empty until that
	/// reply arrives.
	/// </summary>
	string sesionId = string.Empty;

	/// <summary>
	/// Its replies are only logged, and a test scene starts no core loop: the config's log consumers and the
	/// protocol's models are registered here, as the core loop registers them (and BotStarter its own).
	/// </summary>
	void Awake()
	{
		Client.Battle.RegisterLogger.init(GameConfig.GetInstance());
		Shared.Battle.Common.RegistrateProtoModels();
	}

	/// <summary>
	/// Immediate-mode GUI: this runs on each GUI event, and a button returns true on the event it
	/// is clicked. Buttons are stacked 40 pixels apart starting at y=10.
	/// </summary>
	void OnGUI()
	{
		if( GUI.Button(new Rect(10, 10, 150, 30), "Create guest") )
		{
			MonoSingleton<HttpClient.HttpClient>.Instance.sendGET( "/create_guest/", null, OnResponse );
		}

		if( GUI.Button(new Rect(10, 50, 150, 30), "Login") )
		{
			// The login body is assembled by hand from the stored session id and the protocol
			// hash, so pressing Login before Create guest sends an empty sessionId.
			string json = "{\"sessionId\":\"" + sesionId + "\",\"protocol\":\"" + Network.Core.ProtocolVersion.PROTOCOL_HASH + "\",\"resource\":\"194b5b0b0d422566e8ab386e5cbbf843\",\"client\":\"0.0.1\"}";
			MonoSingleton<HttpClient.HttpClient>.Instance.sendPOST( "login", json, OnLoginResponse );
		}

		if( GUI.Button(new Rect(10, 90, 150, 30), "Join Battle") )
		{
			var request = new JoinBattleRequest();
			request.locationId = BattleScriptType.CTF;
			MonoSingleton<Network.NetworkLayer>.Instance.MetaNetwork.SendQuery( MetaCommand.BATTLE, (byte)BattleSubCommand.JOIN, request, this )
				.ResponseHandler( msg => {
					Log.i("Response {0}", msg.ResponseState );
				});
			Log.i("send Join Battle");
		}

		if( GUI.Button(new Rect(10, 130, 150, 30), "Set Hero") )
		{
			var request = new SetHeroRequest();
			request.heroId = 3;
			MonoSingleton<Network.NetworkLayer>.Instance.MetaNetwork.SendQuery( MetaCommand.BATTLE, (byte)BattleSubCommand.CHOOSE_HERO, request, this )
				.ResponseHandler( msg => {
					Log.i("Response {0}", msg.ResponseState );
				});
			Log.i("send Set Hero");
		}

		if( GUI.Button(new Rect(10, 170, 150, 30), "Leave Battle") )
		{
			MonoSingleton<Network.NetworkLayer>.Instance.MetaNetwork.SendQuery( MetaCommand.BATTLE, (byte)BattleSubCommand.DROP, null, this )
				.ResponseHandler( msg => {
					Log.i("Response {0}", msg.ResponseState );
				});
			Log.i("send Leave Battle");
		}

		if( GUI.Button(new Rect(10, 210, 150, 30), "Force Start Battle") )
		{
			var request = new JoinBattleRequest();
			request.locationId = BattleScriptType.CTF;
			// With matchNow set, the join reply goes to OnForceStartBattleResponse, which follows
			// up with ACCEPT_TEAM.
			request.matchNow = true;
			MonoSingleton<Network.NetworkLayer>.Instance.MetaNetwork.SendQuery( MetaCommand.BATTLE, (byte)BattleSubCommand.JOIN, request, this )
				.ResponseHandler( OnForceStartBattleResponse );
			Log.i("send Force Start Battle");
		}

		if( GUI.Button(new Rect(10, 250, 150, 30), "Get Statistic") )
		{
			MonoSingleton<Network.NetworkLayer>.Instance.MetaNetwork.SendQuery( MetaCommand.COMMON, (byte)CommonSubCommand.STATISTICS, null, this )
				.ResponseHandler( msg => {
					// The reply is cast to OnlineStatisticsResponse, and its battle, matchmaker
					// player count, common and average time fields are logged.
					OnlineStatisticsResponse res = msg.ResponseData as OnlineStatisticsResponse;
					Log.i("Response - b:{0} m:{1} c:{2} t:{3}"
					      , res.Battle, res.MatchMaker.PlayersCount, res.Common, res.MatchMaker.AvgTime);
				});
			Log.i("send Get Statistic");
		}

		if( GUI.Button(new Rect(10, 290, 150, 30), "Check battle") )
		{
			MonoSingleton<Network.NetworkLayer>.Instance.MetaNetwork.SendQuery( MetaCommand.BATTLE, (byte)BattleSubCommand.STATE, null, this )
				.ResponseHandler( msg => {
					Log.i("response CheckBattle");
				});
			Log.i("send Check battle");
		}

		if( GUI.Button(new Rect(10, 330, 150, 30), "Check hero") )
		{
			MonoSingleton<Network.NetworkLayer>.Instance.MetaNetwork.SendQuery( MetaCommand.BATTLE, (byte)BattleSubCommand.CHECK_HERO, null, this )
				.ResponseHandler( msg => {
					Log.i("response CheckHero");
				});
			Log.i("send Check hero");
		}

		if( GUI.Button(new Rect(10, 370, 150, 30), "View hero") )
		{
			var request = new SetHeroRequest();
			request.heroId = 3;
			MonoSingleton<Network.NetworkLayer>.Instance.MetaNetwork.SendQuery( MetaCommand.BATTLE, (byte)BattleSubCommand.VIEW_HERO, request, this )
				.ResponseHandler( msg => {
					JoinBattleState res = msg.ResponseData as JoinBattleState;
					Log.i("response ViewHero");
				});
			Log.i("send View hero");
		}
		
		if( GUI.Button(new Rect(10, 410, 150, 30), "Ban hero") )
		{
			var request = new BanRequest();
			request.targetIds = new long[]{ 12 };
			request.unbanTime = 1000;
			request.reason    = "test ban";
			MonoSingleton<Network.NetworkLayer>.Instance.MetaNetwork.SendQuery( MetaCommand.ADMIN, (byte)AdminSubCommand.BAN, request, this )
				.ResponseHandler( msg => {
					Log.i("response PlayerBaned");
				});
			Log.i("send Ban hero");
		}
		
		if( GUI.Button(new Rect(10, 450, 150, 30), "Find player by name") )
		{
			var request = new PlayerNameRequest();
			request.playerName = "Guest 60";
			MonoSingleton<Network.NetworkLayer>.Instance.MetaNetwork.SendQuery( MetaCommand.PLAYER, (byte)PlayerSubCommand.GET_BY_NAME, request, this )
				.ResponseHandler( msg => {
					Log.i("response FindPlayerByName");
				});
			Log.i("send FindPlayerByName");
		}
	}

	void OnForceStartBattleResponse(ClientMessage msg)
	{
		Log.i("Response {0}", msg.RequestData );
		// Runs waitMakeTeam as a coroutine so the accept is sent three seconds later without
		// blocking the frame.
		StartCoroutine(waitMakeTeam());
	}

	IEnumerator waitMakeTeam()
	{
		yield return new WaitForSeconds(3);
		Log.i("send AcceptTeam");
		MonoSingleton<Network.NetworkLayer>.Instance.MetaNetwork.SendQuery( MetaCommand.BATTLE, (byte)BattleSubCommand.ACCEPT_TEAM, null, this )
			.ResponseHandler( msg => {
				Log.i("send SelectHero");
			});
	}

	/// <summary>
	/// Reads the create-guest reply without a JSON parser. sesionId takes the 32 characters right
	/// after sessionId":" and pid takes the digits between playerId": and the next comma, so
	/// ..."playerId":60,... gives 60.
	/// </summary>
	void OnResponse( IResponse resp )
	{
		if( string.IsNullOrEmpty(resp.getError()) )
		{
			string content = resp.getContent();
			Log.i(content);

			string tmp = "sessionId\":\"";
			int index = content.IndexOf(tmp);
			sesionId = content.Substring(index+tmp.Length, 32);

			tmp = "playerId\":";
			index = content.IndexOf(tmp);
			var tmp2 = content.Substring(index+tmp.Length);
			pid = int.Parse( tmp2.Substring(0, tmp2.IndexOf(',')) );
			Log.i("sessionId: {0}, pid: {1}", sesionId, pid);
		}
		else
		{
			// On error the error text is logged, then the body when there is one.
			Log.i(resp.getError());
			if( resp.getContent() != null )
				Log.i(resp.getContent());
		}
	}

	void OnLoginResponse( IResponse resp )
	{
		if( string.IsNullOrEmpty(resp.getError()) )
		{
			string content = resp.getContent();
			// The login reply is parsed as a JSON object. Host and port form the "host:port"
			// address, srv is passed as the app name and key as the secret key.
			Dictionary<string, object> dict = Facebook.MiniJSON.Json.Deserialize( content ) as Dictionary<string, object>;
			object host = dict["host"];
			object port = dict["port"];
			object srv  = dict["srv"];
			object key  = dict["key"];
			Log.i("srv: {0}, key: {1}", srv, key);

			Log.i(content);

			// The meta network is created for the player id stored by OnResponse.
			Network.MetaNetwork metanet = MonoSingleton<Network.NetworkLayer>.Instance.CreateMetaNetwork(pid);

			string error;
			if( !metanet.ConnectToFrontServer( host.ToString() + ":" + port.ToString(), srv.ToString(), key.ToString(), out error ) )
			{
			}

			// Logs when the front server acknowledges the connection.
			metanet.OnConnectionAcknowledge = delegate()
			{
				Log.i("++++ connect");
			};
		}
		else
		{
			Log.i(resp.getError());
			if( resp.getContent() != null )
				Log.i(resp.getContent());
		}
	}
}
