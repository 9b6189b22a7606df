using System;
using System.Linq;
using Client.CoreLoop;
using Client.UI;
using Common.MetaGame;
using Network;
using Shared.BinarySerializer;
using Shared.Protocol;
using TMPro;
using UISystem;
using UnityEngine;
using UnityEngine.UI;
using Xunit;

namespace Tests
{
	/// <summary>
	/// The main menu's friends, find friend and party screens, and an incoming party invitation, as
	/// the player taps them in the core loop against the server stand-in; the other players are
	/// guests of the stand-in on meta connections of their own.
	/// </summary>
	public class SocialTests
	{
		/// <summary>
		/// Another player, online on his own meta connection (the game's network layer keeps the
		/// player's own), and the player's confirmed friend.
		/// </summary>
		sealed class Other : Network.Client.INetworkResponseListener, IDisposable
		{
			public readonly GameServer.Player Player;
			readonly MetaNetwork mMeta;
			readonly CoreLoopRun mRun;

			public Other(CoreLoopRun run, string name)
			{
				mRun = run;
				lock (run.Server.Players.Sync)
				{
					Player = run.Server.Players.CreateGuest(name + "-device", run.Server.Catalog);
					run.Server.Players.Rename(Player, name);
					Player.Key = GameServer.Players.NewSecret();
					run.Me.Friends[Player.Id] = Player.Friends[run.Me.Id] = FriendRequestStatus.Confirmed;
				}
				mMeta = new MetaNetwork(Player.Id, Director.Instance.GameConfig.DisconnectTimeout);
				bool acknowledged = false;
				mMeta.OnConnectionAcknowledge = () => acknowledged = true;
				string error;
				Assert.True(mMeta.ConnectToFrontServer(GameServer.Server.Host + ":" + run.Server.MetaPort, run.Server.MetaApplication, Player.Key, out error), error);
				run.StepUntil(() => { mMeta.Service(); return acknowledged; });
			}

			public Error Query(PlayerSubCommand sub, long player)
			{
				Error? state = null;
				mMeta.SendQuery(MetaCommand.PLAYER_OPERATION, (byte)sub, new ObjectValueLong(player), this).ResponseHandler(m => state = m.ResponseState);
				mRun.StepUntil(() => { mMeta.Service(); return state != null; });
				return state.Value;
			}

			public void Dispose()
			{
				mMeta.Stop();
			}
		}

		/// <summary>
		/// The errors (or, asked, the warnings too) the game logs while it is open.
		/// </summary>
		sealed class Errors : Log.ILogConsumer, IDisposable
		{
			public readonly System.Collections.Generic.List<string> Logged = new System.Collections.Generic.List<string>();
			readonly Log.Severity mLeast;

			public Errors(Log.Severity least = Log.Severity.error)
			{
				mLeast = least;
				Log.AddConsumer(this, false);
			}

			public void Write(Log.Severity severity, string message, string stackTrace)
			{
				if (severity >= mLeast)
					Logged.Add(message);
			}

			public void Dispose()
			{
				Log.RemoveConsumer(this);
			}
		}

		static T Shown<T>() where T : UnityEngine.Object
		{
			return UnityEngine.Object.FindObjectOfType<T>();
		}

		static T[] Cells<T>(Component scroll) where T : Component
		{
			return UiViews.Field<ScrollRect>(scroll, "_scroll").content.GetComponentsInChildren<T>();
		}

		static string Text(Component owner, string field)
		{
			return UiViews.Field<TextMeshProUGUI>(owner, field).text;
		}

		/// <summary>
		/// The friends screen declines a request and removes a friend on the meta; its add button opens
		/// the find screen, which finds a player by name and sends him a friend request.
		/// </summary>
		[Fact]
		public void FriendsScreenDeclinesRemovesAndAddsAPlayerFoundByName()
		{
			GUIMainMenuScreenView menu = null;
			FriendsView friends = null;
			FriendsFindView find = null;
			using (var run = new CoreLoopRun())
			{
				run.StepUntil(() => (menu = Shown<GUIMainMenuScreenView>()) != null);
				GameServer.Player friend, asking, stranger;
				lock (run.Server.Players.Sync)
				{
					friend = run.Server.Players.CreateGuest("friend-device", run.Server.Catalog);
					friend.Name = "Friend";
					asking = run.Server.Players.CreateGuest("asking-device", run.Server.Catalog);
					asking.Name = "Asking";
					stranger = run.Server.Players.CreateGuest("stranger-device", run.Server.Catalog);
					run.Server.Players.Rename(stranger, "Stranger");
					run.Me.Friends[friend.Id] = friend.Friends[run.Me.Id] = FriendRequestStatus.Confirmed;
					run.Me.Friends[asking.Id] = FriendRequestStatus.Incoming;
					asking.Friends[run.Me.Id] = FriendRequestStatus.Outgoing;
				}

				UiViews.Click(menu.GetButtonForType(MainMenuButtonType.Friends));
				run.StepUntil(() => (friends = Shown<FriendsView>()) != null);
				FriendScrollView list = UiViews.Field<FriendScrollView>(friends, "_scroll");
				run.StepUntil(() => Cells<FriendCell>(list).Length == 2);
				FriendCell request = Cells<FriendCell>(list)[0];
				Assert.Equal("Asking", Text(request, "_lblPlayerName"));

				UiViews.Click(UiViews.Field<UIButtonView>(request, "_btnDelete"));
				run.StepUntil(() => !run.Me.Friends.ContainsKey(asking.Id) && Cells<FriendCell>(list).Length == 1);
				Assert.False(asking.Friends.ContainsKey(run.Me.Id));
				FriendCell confirmed = Cells<FriendCell>(list)[0];
				Assert.Equal("Friend", Text(confirmed, "_lblPlayerName"));
				UiViews.Click(UiViews.Field<UIButtonView>(confirmed, "_btnDelete"));
				run.StepUntil(() => !run.Me.Friends.ContainsKey(friend.Id) && Cells<FriendCell>(list).Length == 0);
				Assert.False(friend.Friends.ContainsKey(run.Me.Id));

				UiViews.Click(friends.btnAddFriend);
				run.StepUntil(() => (find = Shown<FriendsFindView>()) != null);
				find.InputField.GetComponent<InputField>().text = "Stranger";
				UiViews.Click(find.BtnSearch);
				FriendScrollView found = UiViews.Field<FriendScrollView>(find, "_scroll");
				run.StepUntil(() => Cells<FriendCell>(found).Length == 1);
				FriendCell cell = Cells<FriendCell>(found)[0];
				Assert.Equal("Stranger", Text(cell, "_lblPlayerName"));

				UiViews.Click(UiViews.Field<UIButtonView>(cell, "_btnInvite"));
				run.StepUntil(() => run.Me.Friends.ContainsKey(stranger.Id) && !find.gameObject.activeInHierarchy);
				Assert.Equal(FriendRequestStatus.Outgoing, run.Me.Friends[stranger.Id]);
				Assert.Equal(FriendRequestStatus.Incoming, stranger.Friends[run.Me.Id]);
			}
		}

		/// <summary>
		/// The home screen's party card creates a party led by the player; he invites two online friends,
		/// who accept, kicks one (the leader logs no error), searches with the other (the meta queues both)
		/// and cancels back to the party screen, whose back button dissolves the party.
		/// </summary>
		[Fact]
		public void PartyScreenCreatesInvitesKicksSearchesAndLeaves()
		{
			GUIMenuHomeScreenView home = null;
			GUIPartyMatchmakingScreenView party = null;
			GUIMatchMakingView search = null;
			using (var run = new CoreLoopRun())
			{
				run.StepUntil(() => (home = Shown<GUIMenuHomeScreenView>()) != null);
				using var mate = new Other(run, "Mate");
				using var pal = new Other(run, "Pal");
				UiViews.Click(home.BtnMainmenuToSyncParty);
				run.StepUntil(() => (party = Shown<GUIPartyMatchmakingScreenView>()) != null && run.Me.Group != null);
				Assert.Same(run.Me, run.Me.Group.Members[0]);
				run.StepUntil(() => Text(party.partySlots[0], "_lblPlayerName") == run.Me.Name && Cells<GUIPartyMMFriendCell>(party.scroll).Length == 2);

				foreach (var other in new[] { mate, pal })
				{
					GUIPartyMMFriendCell cell = Cells<GUIPartyMMFriendCell>(party.scroll).First(c => Text(c, "_lblPlayerName") == other.Player.Name);
					UiViews.Click(UiViews.Field<UIButtonView>(cell, "_btnInvite"));
					run.StepUntil(() => run.Me.Group.Invited.Contains(other.Player.Id)
						&& Text(cell, "_lblPlayerStatus") == I2.Loc.ScriptLocalization.Get("party_matchmaking_screen/player_status_pending"));
					Assert.Equal(Error.OK, other.Query(PlayerSubCommand.FRIEND_GROUP_CONFIRM_INVITE, run.Me.Id));
				}
				run.StepUntil(() => Text(party.partySlots[2], "_lblPlayerName") == "Pal" && party.btnStartGame.Enable);
				Assert.Equal("Mate", Text(party.partySlots[1], "_lblPlayerName"));

				using (var errors = new Errors())
				{
					UiViews.Click(UiViews.Field<UIButtonView>(party.partySlots[2], "_btnDiscardPartyMember"));
					run.StepUntil(() => pal.Player.Group == null && Text(party.partySlots[2], "_lblPlayerName") == string.Empty);
					Assert.Empty(errors.Logged);
				}
				Assert.Equal(new[] { run.Me, mate.Player }, run.Me.Group.Members);

				UiViews.Click(party.btnStartGame);
				run.StepUntil(() => run.Me.Lobby != null && mate.Player.Lobby != null && (search = Shown<GUIMatchMakingView>()) != null);
				Assert.Same(run.Me.Group, run.Me.Lobby.Group);
				UiViews.Click(UiViews.Field<UIButtonView>(search, "_btnCancel"));
				run.StepUntil(() => run.Me.Lobby == null && (party = Shown<GUIPartyMatchmakingScreenView>()) != null && Text(party.partySlots[1], "_lblPlayerName") == "Mate");

				UiViews.Click(UiViews.Field<UIButtonView>(party.header, "_btnBack"));
				run.StepUntil(() => run.Me.Group == null && Shown<GUIPartyMatchmakingScreenView>() == null && Shown<GUIMenuHomeScreenView>() != null);
				Assert.Null(mate.Player.Group);
			}
		}

		/// <summary>
		/// A friend's party invitation shows its popup in the main menu: declined, the meta drops it; a
		/// second one accepted joins the party and opens the party screen as a member, whose back
		/// button leaves the party.
		/// </summary>
		[Fact]
		public void AnIncomingPartyInvitationIsDeclinedOrAcceptedAndTheJoinedPartyLeft()
		{
			GUIPartyMatchmakingInvitationScreenView invitation = null;
			GUIPartyMatchmakingScreenView party = null;
			using (var run = new CoreLoopRun())
			{
				// A returning player: named (a new one's main menu opens on the name dialog, whatever screen
				// it is asked for), with all the game's bundles, which the popup needs (a new player's start
				// loads only the START ball).
				MsgBoxInputView dialog = null;
				run.StepUntil(() => (dialog = Shown<MsgBoxInputView>()) != null);
				UiViews.Field<InputField>(dialog, "_inputField").text = "Joiner";
				UiViews.Click(UiViews.Field<Button>(dialog, "_confirmButton"));
				run.StepUntil(() => !run.Machine.IsNewPlayer() && Shown<GUIMenuHomeScreenView>() != null);
				bool loaded = false;
				Client.ResourceSystem.Instance.LoadAllBundles(() => loaded = true);
				run.StepUntil(() => loaded);
				using var host = new Other(run, "Host");
				foreach (bool accept in new[] { false, true })
				{
					Assert.Equal(Error.OK, host.Query(PlayerSubCommand.FRIEND_GROUP_INVITE, run.Me.Id));
					run.StepUntil(() => (invitation = Shown<GUIPartyMatchmakingInvitationScreenView>()) != null);
					Assert.Contains("Host", Text(invitation, "_lblInvite"));
					UiViews.Click(UiViews.Field<UIButtonView>(invitation, accept ? "_btnAccept" : "_btnReject"));
					run.StepUntil(() => !host.Player.Group.Invited.Contains(run.Me.Id) && Shown<GUIPartyMatchmakingInvitationScreenView>() == null);
				}
				run.StepUntil(() => (party = Shown<GUIPartyMatchmakingScreenView>()) != null && Text(party.partySlots[1], "_lblPlayerName") == "Joiner"
					&& Text(party.partySlots[0], "_lblPlayerName") == "Host");
				Assert.Same(host.Player.Group, run.Me.Group);

				UiViews.Click(UiViews.Field<UIButtonView>(party.header, "_btnBack"));
				run.StepUntil(() => run.Me.Group == null && Shown<GUIMenuHomeScreenView>() != null);
				Assert.Equal(new[] { host.Player }, host.Player.Group.Members);
			}
		}

		/// <summary>
		/// A leader who removed his party's last member still leads it: leaving the party screen
		/// dissolves it, with no failed request logged.
		/// </summary>
		[Fact]
		public void ALeaderLeftAloneDissolvesHisParty()
		{
			GUIMenuHomeScreenView home = null;
			GUIPartyMatchmakingScreenView party = null;
			using (var run = new CoreLoopRun())
			{
				run.StepUntil(() => (home = Shown<GUIMenuHomeScreenView>()) != null);
				using var mate = new Other(run, "Mate");
				UiViews.Click(home.BtnMainmenuToSyncParty);
				run.StepUntil(() => (party = Shown<GUIPartyMatchmakingScreenView>()) != null && Cells<GUIPartyMMFriendCell>(party.scroll).Length == 1);
				UiViews.Click(UiViews.Field<UIButtonView>(Cells<GUIPartyMMFriendCell>(party.scroll)[0], "_btnInvite"));
				run.StepUntil(() => run.Me.Group.Invited.Contains(mate.Player.Id));
				Assert.Equal(Error.OK, mate.Query(PlayerSubCommand.FRIEND_GROUP_CONFIRM_INVITE, run.Me.Id));
				run.StepUntil(() => Text(party.partySlots[1], "_lblPlayerName") == "Mate");
				UiViews.Click(UiViews.Field<UIButtonView>(party.partySlots[1], "_btnDiscardPartyMember"));
				run.StepUntil(() => mate.Player.Group == null && Text(party.partySlots[1], "_lblPlayerName") == string.Empty);

				// The answer comes once the screen is gone, so the game logs it as unhandled, but not as failed.
				using (var logged = new Errors(Log.Severity.warning))
				{
					UiViews.Click(UiViews.Field<UIButtonView>(party.header, "_btnBack"));
					run.StepUntil(() => logged.Logged.Any(m => m.Contains("FRIEND_GROUP_DISSOLVE")) && Shown<GUIMenuHomeScreenView>() != null);
					Assert.DoesNotContain(logged.Logged, m => m.Contains("FRIEND_GROUP_DISSOLVE.fail"));
					Assert.Null(run.Me.Group);
				}
			}
		}
	}
}
