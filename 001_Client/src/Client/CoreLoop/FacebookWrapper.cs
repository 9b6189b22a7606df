/*
 * Connects the player's Facebook account and claims a registration reward from the game server. A
 * login prompt is built in ShowLoginRequest and shown at once if the SDK is ready; otherwise it is
 * deferred until Init or its SDK callback runs. On accept, the flow goes SDK login, then an email
 * Graph query, then the id and email are saved to PlayerPrefs, then RewardRequest. RewardRequest
 * sends both values to the meta server, shows any reward, raises OnFBLogInCompleted and clears the
 * saved values. A prompt-show counter is kept in PlayerPrefs across sessions and reported each
 * time the prompt appears.
 */
using System;
using System.Collections.Generic;
using Client;
using Client.UI;
using Facebook.Unity;
using I2.Loc;
using Shared.Meta;
using static Shared.Meta.Rewards;
using Shared.Protocol;
using Shared.Protocol.Rewards;
using Network;
using Common.MetaGame;
using UISystem;
using UnityEngine;

namespace Client.CoreLoop
{
	public class FacebookWrapper : IFacebookWrapper, Network.Client.INetworkResponseListener
	{
		/// <summary>
		/// PlayerPrefs keys. The id and email stay stored between a successful email lookup and the
		/// server's reply, so SendSavedData can resend them later.
		/// </summary>
		private const string USER_FACEBOOK_ID = "USER_FACEBOOK_ID";
		private const string USER_FACEBOOK_EMAIL = "USER_FACEBOOK_EMAIL";
		private const string REQUEST_SHOW_COUNT = "REQUEST_SHOW_COUNT";

		private const string facebookLogoPath = "Assets/_DATA/GUI/windows/2_0_mainmenu/gui_mainmenu_logo_facebook.png";

		/// <summary>
		/// Raised from the server reply as (email, id, success); a null email or id is passed as an
		/// empty string.
		/// </summary>
		public Action<string, string, bool> OnFBLogInCompleted = (a, b, c) => {};
		public Action<int> OnFBRequestDidShow = (a) => {};
		public Action<int, bool, string> OnFBInviteRequestDidShow = (a, b, c) => {};
		public Action OnFBInviteRequestShow = () =>{};

		private GUIAlertController _alert;
		private Action _onInit = () => {};
		/// <summary>
		/// Set when the prompt is requested before the SDK is ready; whichever of Init or
		/// FBInitCallback next sees the SDK initialized shows the alert and clears this flag.
		/// </summary>
		private bool _delayedLogin;

		private PlayerResources _reward;
		/// <summary>
		/// Loaded lazily from Rewards.xml on first read; stays null if the asset cannot be loaded,
		/// so every read then retries the load.
		/// </summary>
		private PlayerResources Reward
		{
			get
			{
				if(_reward == null)
					LoadRewardData();
				return _reward;
			}
		}

        private string _fbID;
        private string _fbEmail;

		private int _requestShowCount; // ITS SAVED LOCAL ON CLIENT

		public bool IsLoginRequestInProgress{ get; private set; }

		#region Iterface

		event Action IFacebookWrapper.OnInit
		{
            add { _onInit += value; }
            remove { _onInit -= value; }
		}

		public void Init()
		{
			IsLoginRequestInProgress = false;

			// The stored show count is read only on this first-time path, before the SDK is
			// initialized.
			if(FB.IsInitialized == false)
			{
				_requestShowCount = PlayerPrefs.GetInt(REQUEST_SHOW_COUNT, 0);
				FB.Init(FBInitCallback);
			}
			else
			{
				FB.ActivateApp();
				if(_delayedLogin)
				{
					_delayedLogin = false;
					IsLoginRequestInProgress = true;
					MonoSingleton<WindowsPool>.Instance.ShowWindow(_alert, UISystem.Constants.WindowsPriority.Blocker);
					HandleRequestCount();
				}
				_onInit();
			}
		}

		public void ShowLoginRequest(bool isFirstRequest, Action accessCallback = null, Action cancelCallback = null)
		{
			if(_alert == null)
				_alert = new GUIAlertController(null, UISystem.Constants.WindowType.GUI_Alert);


			string message = string.Empty;
			// Bonus shown in the prompt text: 10 when no reward data loaded, otherwise the rare
			// amount, falling back to the uncommon amount when rare is zero. For example,
			// RareValue 0 and UncomValue 50 gives 50.
			int bonus = (Reward == null ? 10 : (Reward.RareValue == 0 ? Reward.UncomValue : Reward.RareValue));
			if(isFirstRequest)
				message = GetFirstBattleMessage(bonus);
			else
				message = GetMainMenuMessage(bonus);

			
			var icon = ResourceSystem.Instance.LoadAsset<Sprite>(facebookLogoPath);
			_alert.Setup(ScriptLocalization.Get("facebook/facebook_connect_title"), message, icon);
			_alert.ChangeButtonSlotVisibility(true);
			// Each call replaces both button handlers, so only the latest call's callbacks run;
			// either handler hides the alert before the caller's callback.
			_alert.SetupCancelButton(ScriptLocalization.Get("common/buttons/close_button_text"), () => {
				OnLoginRequestClose();
				if(cancelCallback != null)
					cancelCallback();
			});
			_alert.SetupAcceptButton(ScriptLocalization.Get("facebook/facebook_connect_button_text"), () => {
				OnLoginRequestAccept();
				if(accessCallback != null)
					accessCallback();
			});

			if(FB.IsInitialized)
			{
				IsLoginRequestInProgress = true;
				MonoSingleton<WindowsPool>.Instance.ShowWindow(_alert, UISystem.Constants.WindowsPriority.Blocker);
                HandleRequestCount();
			}
			else
			{
				// Outside offline mode nothing here starts the SDK, so the deferred prompt appears
				// only when some later Init call completes.
				_delayedLogin = true;
				if (MonoSingleton<Director>.Instance.GameConfig.OfflineMode)
					Init();
			}
		}

		public void InviteFriends()
		{
			var filters = new List<object>{ "app_non_users" };

			OnFBInviteRequestShow();

			FB.AppRequest(
				message: ScriptLocalization.Get("facebook/facebook_invite_button_text"),
                to: null, // An array of friend ids to limit the scope to.
                filters: filters, // One or more predefined filters to limit the scope to.
                excludeIds: null, // Don't send request to the following users.
                maxRecipients: null,
				data: null,
				title: null,
				callback: InviteCallBack
			);
		}

		private void InviteCallBack(IAppRequestResult result)
		{
			if(result != null)
			{
				// The recipient list is counted only when the SDK returns it as a List<string>;
				// any other shape counts as zero invites.
				var list = result.To as List<string>;
				int numInvites = list != null ? list.Count : 0;

				OnFBInviteRequestDidShow(numInvites, result.Cancelled, result.Error);
			}
		}

		public bool HasSavedData()
		{
			// True when either the id or the email key exists, so a partial record still counts as
			// saved.
			return TryLoadUserLogInData();
		}

		public void SendSavedData()
		{
			// If either field is empty, the stored values are reloaded before sending; after a
			// completed server reply they may already be deleted.
			if(string.IsNullOrEmpty(_fbID) || string.IsNullOrEmpty(_fbEmail))
			{
				TryLoadUserLogInData();
			}
			RewardRequest();
		}

		public void SendRequestToFriends()
		{
			Action request = () =>
			{
				FB.AppRequest(
					message: "Come play this great game!",
                    to : null,
                    filters: null,
                    excludeIds: null,
                    maxRecipients: null,
					data: null,
					title: null,
					callback: (result) => 
						{
							Debug.Log(result.RawResult);
						}
				);
			};

			if(FB.IsInitialized == false)
			{
				// The request runs from the init callback whether or not initialization succeeded;
				// only ActivateApp depends on success.
				FB.Init( () =>
				{ 
					if(FB.IsInitialized)
						FB.ActivateApp();
					
					request();
				});
			}
			else
				request();
		}

		public void Logout()
		{
			if(Facebook.Unity.FB.IsLoggedIn)
			{
				FB.LogOut();
			}
		}

		#endregion

		private string GetFirstBattleMessage(int bonus)
		{
			return string.Format(I2.Loc.ScriptLocalization.facebook.login_request_first_pvp, bonus);
		}

		private string GetMainMenuMessage(int bonus)
		{
			return string.Format(I2.Loc.ScriptLocalization.facebook.login_request_main_menu, bonus);
		}

		private void LoadRewardData()
		{
			// Uses only the Facebook entry of the registration rewards.
			var data = ResourceSystem.Instance.LoadAsset<TextAsset>("Assets/LogicResources/Runtime/Data/Rewards.xml");
			if(data != null)
			{
				var doc = System.Xml.Linq.XDocument.Parse(data.text);
				var reader = new Shared.Meta.Rewards.XmlReader(doc);
                var descriptions = reader.Read();
                _reward = descriptions.Registration.Facebook;
			}
		}

		private void FBInitCallback()
		{
			// Subscribers are notified before the success check, so they run even when
			// initialization failed.
			_onInit();
			if(FB.IsInitialized == true)
			{
				FB.ActivateApp();
				if(_delayedLogin)
				{
					_delayedLogin = false;
					IsLoginRequestInProgress = true;
					MonoSingleton<WindowsPool>.Instance.ShowWindow(_alert, UISystem.Constants.WindowsPriority.Blocker);
					HandleRequestCount();
				}
			}
			else
			{
				UnityEngine.Debug.Log("FB: Failed to Initialize the Facebook SDK");
			}
		}

		/// <summary>
		/// The alert is hidden before the SDK login dialog opens; the result arrives in
		/// OnFBAuthCallback.
		/// </summary>
		private void OnLoginRequestAccept()
		{
			IsLoginRequestInProgress = false;
			UnityEngine.Debug.Log("FB: User try connect to fb");

			_alert.HideWindow();
			var perms = new List<string>() { "public_profile", "email" };
			FB.LogInWithReadPermissions(perms, OnFBAuthCallback);
		}

		private void OnLoginRequestClose()
		{
			IsLoginRequestInProgress = false;
			UnityEngine.Debug.Log("FB: User cancel request");
			_alert.HideWindow();
		}

		private void OnFBAuthCallback(ILoginResult result)
		{
			if(!string.IsNullOrEmpty(result.Error))
			{
				UnityEngine.Debug.Log("FB: Some error on login " + result.Error);
			}
			else if(result.Cancelled)
			{
				UnityEngine.Debug.Log("FB: User canceled login");
			}
			else
			{
				UnityEngine.Debug.Log("FB: User logged in");
				EmailRequest();
			}
		}

		/// <summary>
		/// The Graph query is sent only if the granted permissions include email; otherwise nothing
		/// further happens and no reward is requested.
		/// </summary>
		private void EmailRequest()
		{
			UnityEngine.Debug.Log("FB: Email request");
			AccessToken aToken = AccessToken.CurrentAccessToken;
			foreach (string perm in aToken.Permissions)
			{
				UnityEngine.Debug.Log("FB: perm " + perm);
				if (perm.Equals("email"))
				{
					UnityEngine.Debug.Log("FB: Send request for email");
					FB.API("/me?fields=email", HttpMethod.GET, EmailRequestCallback);
					break;
				}
			}
		}

		private void EmailRequestCallback(IGraphResult result)
		{
			UnityEngine.Debug.Log("FB: Email callback");

			// The user id comes from the current access token, not from the Graph result.
			_fbID = Facebook.Unity.AccessToken.CurrentAccessToken.UserId;

			// Reset first so that a failed query leaves the email empty instead of keeping an
			// older value.
			_fbEmail = string.Empty;
			if(string.IsNullOrEmpty(result.Error))
				Utilities.TryGetValue(result.ResultDictionary, "email", out _fbEmail);

			UnityEngine.Debug.Log("FB: email - " + _fbEmail);

			// Saved before sending, so the data survives if the server is unreachable and can be
			// resent through SendSavedData.
			SaveUserLogInData();
			RewardRequest();
		}

		private void RewardRequest()
		{
			var request = new Shared.Protocol.SetFacebookAccountRequest()
			{
				UserId = _fbID,
				EmailAddress = _fbEmail
			};

			// With no meta connection, the method returns without sending; saved data is kept and
			// no completion event fires.
			if(!Network.NetworkLayer.Exists || !Network.NetworkLayer.Instance.IsMetaConnected) {
				return;
			}

			Network.NetworkLayer.Instance.MetaNetwork.SendQuery(MetaCommand.Meta, (byte)ServerAction.FacebokSetAccount, request, this)
				.ResponseHandler( response => {
					if(response.IsOk)
					{
						var rewardResponse = response.ResponseData as Shared.Protocol.Rewards.RewardsResponse;
						UnityEngine.Debug.Log(string.Format("FB Reward: '{0}'", rewardResponse != null ? rewardResponse.ToString() : "NULL"));
						if(rewardResponse != null)
						{
							var alert = GUIRewardAlertController.CreateReward("Rewards", 
								rewardResponse.BaseRewards, null, "Collect", null);
							MonoSingleton<WindowsPool>.Instance.ShowWindow(alert);
						}
					}
					// Fires and deletes the saved data on any reply, successful or not; the reward
					// window appears only when the reply carries a RewardsResponse.
					OnFBLogInCompleted(string.IsNullOrEmpty(_fbEmail) ? string.Empty : _fbEmail, 
						string.IsNullOrEmpty(_fbID) ? string.Empty : _fbID, response.IsOk);
					DeleteUserLogInData();
				});
		}

		private bool TryLoadUserLogInData()
		{
			bool isLoaded = false;
			if(PlayerPrefs.HasKey(USER_FACEBOOK_ID))
			{
				_fbID = PlayerPrefs.GetString(USER_FACEBOOK_ID);
				isLoaded = true;
			}
			if(PlayerPrefs.HasKey(USER_FACEBOOK_EMAIL))
			{
				_fbEmail = PlayerPrefs.GetString(USER_FACEBOOK_EMAIL);
				isLoaded = true;
			}
			return isLoaded;
		}

		private void SaveUserLogInData()
		{
			PlayerPrefs.SetString(USER_FACEBOOK_ID, _fbID);
			PlayerPrefs.SetString(USER_FACEBOOK_EMAIL, _fbEmail);
			PlayerPrefs.Save();
		}

		private void HandleRequestCount()
		{
			// Persisted right away, so the count keeps growing across sessions.
			_requestShowCount++;
			PlayerPrefs.SetInt(REQUEST_SHOW_COUNT, _requestShowCount);
			PlayerPrefs.Save();
			OnFBRequestDidShow(_requestShowCount);
		}

		private void DeleteUserLogInData()
		{
			if(PlayerPrefs.HasKey(USER_FACEBOOK_ID))
				PlayerPrefs.DeleteKey(USER_FACEBOOK_ID);
			if(PlayerPrefs.HasKey(USER_FACEBOOK_EMAIL))
				PlayerPrefs.DeleteKey(USER_FACEBOOK_EMAIL);
			PlayerPrefs.Save();
		}
	}
}
