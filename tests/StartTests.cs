using System;
using System.Collections.Generic;
using System.Linq;
using Client;
using Client.CoreLoop;
using Client.UI;
using TMPro;
using UISystem;
using UnityEngine;
using Xunit;

namespace Tests
{
	/// <summary>
	/// The start as the core loop runs it against the server stand-in: loading, authorization and the
	/// meta connection, each job through the screens the game shows.
	/// </summary>
	public class StartTests
	{
		/// <summary>
		/// The loading screen the Loading state shows follows the bundles' load: no bar before any
		/// bundle loads, then the bar and its percent grow with the loaded bytes up to the whole
		/// before Authorization.
		/// </summary>
		[Fact]
		public void LoadingScreenShowsTheBundlesProgress()
		{
			GUILoadingScreenViewer screen = null;
			using (var run = new CoreLoopRun())
			{
				run.StepUntil(() => (screen = UnityEngine.Object.FindObjectOfType<GUILoadingScreenViewer>()) != null && screen.gameObject.activeInHierarchy);
				Assert.False(screen.PrBarLoading.gameObject.activeSelf);
				var bar = UiViews.Field<UnityEngine.UI.Image>(screen.PrBarLoading, "_img");
				var shown = new List<float>();
				run.StepUntil(() =>
				{
					if (screen.PrBarLoading.gameObject.activeSelf)
					{
						Assert.Equal((int)(bar.fillAmount * 100f) + "%", screen.LblProgress.text);
						shown.Add(bar.fillAmount);
					}
					return run.Machine.CurrentStateType.Equals(CoreLoopState.Authorization);
				});
				Assert.Contains(shown, x => x > 0 && x < 1);
				Assert.Equal(shown.OrderBy(x => x), shown);
				Assert.Equal(1f, shown.Last());
			}
		}

		static GUIAlertView NextAlert(CoreLoopRun run, GUIAlertView after = null)
		{
			GUIAlertView alert = null;
			run.StepUntil(() => (alert = UnityEngine.Object.FindObjectsOfType<GUIAlertView>().FirstOrDefault(a => a != after && a.gameObject.activeInHierarchy)) != null);
			return alert;
		}

		/// <summary>
		/// Login refused by its code: a client older than the server takes shows the update alert; a
		/// deleted player's alert button drops the saved player and a new guest logs in and connects.
		/// </summary>
		[Fact]
		public void AuthErrorAlertsByCodeAndADeletedPlayerStartsAsANewGuest()
		{
			using (var run = new CoreLoopRun())
			{
				run.Server.MinClientVersion = new Version(1, 0, 1);
				GUIAlertView alert = NextAlert(run);
				Assert.Equal(CoreLoopState.Authorization, run.Machine.CurrentStateType);
				Assert.Contains(I2.Loc.ScriptLocalization.errors.old_version_title, UiViews.Field<TextMeshProUGUI>(alert, "_lblTitle").text);
				Assert.Equal(I2.Loc.ScriptLocalization.errors.old_version_text, UiViews.Field<TextMeshProUGUI>(alert, "_lblMessage").text);

				run.Server.MinClientVersion = null;
				GameServer.Player deleted = run.Me;
				deleted.Deleted = true;
				UiViews.Click(UiViews.Field<UIButtonView>(alert, "_btnCancel"));
				// The loading scene's reload took the HTTP client with it: the new one asks the test's server too.
				MonoSingleton<HttpClient.HttpClient>.Instance.SetUrlRoot("http://127.0.0.1:" + run.Server.HttpPort + "/");
				alert = NextAlert(run, alert);
				Assert.Contains(I2.Loc.ScriptLocalization.errors.account_deleted_title, UiViews.Field<TextMeshProUGUI>(alert, "_lblTitle").text);
				UiViews.Click(UiViews.Field<UIButtonView>(alert, "_btnCancel"));
				run.StepUntil(CoreLoopState.MetaServerConnect);
				Assert.NotEqual(deleted.Id, run.Me.Id);
				Assert.Equal(run.Me.SessionId, run.Machine.PlayerData.PlayerToken.Get());
			}
		}

		/// <summary>
		/// While the auth server is under maintenance (503, code -100, its day schedules) the
		/// maintenance alert counts down to the next start and shows the push notifications' state:
		/// the device has answered the request (off), so the status stands in the toggle's place.
		/// </summary>
		[Fact]
		public void MaintenanceAlertCountsDownAndShowsTheNotificationsState()
		{
			ServerShutdownAlertView alert = null;
			using (var run = new CoreLoopRun())
			{
				run.Server.Maintenance = new List<Dictionary<string, object>> { new Dictionary<string, object> { { "start", "00:00" }, { "duration", 0 } } };
				run.StepUntil(() => (alert = UnityEngine.Object.FindObjectOfType<ServerShutdownAlertView>()) != null && alert.gameObject.activeInHierarchy);
				Assert.Equal(CoreLoopState.Authorization, run.Machine.CurrentStateType);
				Assert.Empty(run.Server.Players.All());
				TimeSpan left = DateTime.UtcNow.Date.AddDays(1) - DateTime.UtcNow;
				var shown = new TimeSpan(int.Parse(UiViews.Field<TextMeshProUGUI>(alert, "hoursLabel").text), int.Parse(UiViews.Field<TextMeshProUGUI>(alert, "minutesLabel").text), 0);
				Assert.InRange((shown - left).TotalMinutes, -1, 1);
				Assert.False(UiViews.Field<UnityEngine.UI.Toggle>(alert, "pushNotificationsToggle").gameObject.activeSelf);
				TextMeshProUGUI status = UiViews.Field<TextMeshProUGUI>(alert, "statusLabel");
				Assert.True(status.gameObject.activeSelf);
				Assert.Equal(I2.Loc.ScriptLocalization.authorization_server_shutdown.notifications_disabled, status.text);
			}
		}

		/// <summary>
		/// A returning player the meta still holds in a battle's lobby (matched and the team
		/// accepted before the client went away): on connect the client asks for the battle and
		/// resumes it in the sync lobby's hero select.
		/// </summary>
		[Fact]
		public void ABattleHeldOnConnectResumesInTheSyncLobby()
		{
			using (var run = new CoreLoopRun())
			{
				GameServer.Player me = run.Server.Players.CreateGuest("returning-device", run.Server.Catalog);
				// The meta's own matchmaking, as the player's requests before he went away reached it.
				var battle = typeof(GameServer.Meta).GetMethod("Battle", System.Reflection.BindingFlags.Instance | System.Reflection.BindingFlags.NonPublic);
				lock (run.Server.Players.Sync)
				{
					battle.Invoke(run.Server.Meta, new object[] { me, (byte)Common.MetaGame.BattleSubCommand.JOIN, new Shared.Protocol.JoinBattleRequest(Shared.Battle.BattleScriptType.pvp, true), null, Common.MetaGame.MetaCommand.BATTLE });
					battle.Invoke(run.Server.Meta, new object[] { me, (byte)Common.MetaGame.MetaQueries.ACCEPT_TEAM, null, null, Common.MetaGame.MetaCommand.BATTLE });
				}
				Assert.Equal(Shared.Protocol.JoinBattleState.State.WaitAcceptHeroes, me.Lobby.State);
				var data = (Client.CoreLoop.PlayerData)run.Machine.PlayerData;
				data.playerID.Set(me.Id);
				data.playerToken.Set(me.SessionId);

				run.StepUntil(() => UnityEngine.Object.FindObjectOfType<GUISelectHeroScreenView>() != null);
				Assert.Equal(CoreLoopState.SyncLobby, run.Machine.CurrentStateType);
				var context = (LobbyContext)typeof(LobbyState).GetField("_stateContext", System.Reflection.BindingFlags.Instance | System.Reflection.BindingFlags.NonPublic).GetValue(run.Machine.CurrentState);
				Assert.Equal(me.Lobby.BattleId, context.BattleState.battleId);
			}
		}

		/// <summary>
		/// The meta closing the connection in the main menu takes the client to Loading with the
		/// disconnect alert; its retry starts again from Loading, and the start reconnects to the
		/// main menu.
		/// </summary>
		[Fact]
		public void MetaDisconnectAlertsAndItsRetryReconnects()
		{
			using (var run = new CoreLoopRun())
			{
				run.StepUntil(() => UnityEngine.Object.FindObjectOfType<GUIMainMenuScreenView>() != null);
				GameServer.MetaSession session = run.Me.Session;
				GameServer.MetaSession.Close(session.Peer, Network.Core.CloseReason.SERVER_SHUTDOWN, null);
				GUIAlertView alert = NextAlert(run);
				Assert.Contains(I2.Loc.ScriptLocalization.errors.server_disconnect_title, UiViews.Field<TextMeshProUGUI>(alert, "_lblTitle").text);
				Assert.Equal(I2.Loc.ScriptLocalization.common.retry_button_text, UiViews.Field<TextMeshProUGUI>(alert, "_lblCancelButton").text);
				UiViews.Click(UiViews.Field<UIButtonView>(alert, "_btnCancel"));
				Assert.Equal(CoreLoopState.Loading, run.Machine.CurrentStateType);
				Assert.False(alert.gameObject.activeInHierarchy);
				// The loading scene's reload took the HTTP client with it: the new one asks the test's server too.
				MonoSingleton<HttpClient.HttpClient>.Instance.SetUrlRoot("http://127.0.0.1:" + run.Server.HttpPort + "/");
				run.StepUntil(() => run.Me.Session != null && run.Me.Session != session && run.Machine.CurrentStateType.Equals(CoreLoopState.MainMenu));
			}
		}
	}
}
