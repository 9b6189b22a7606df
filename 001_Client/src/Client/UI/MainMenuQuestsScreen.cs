/*
 * Non-modal quests screen that builds its GUIQuestsController from the context's quest and hero
 * descriptions on each Init and acts as that controller's IQuestsProvider. Slot requests go
 * through the context's meta network. Successful responses pass slot and reward data to the
 * caller's callback, while failures show an error alert without calling back. Hide drops the
 * controller, so the next Init builds a fresh one.
 */
using System;
using UnityEngine;

namespace Client.UI
{
	public class MainMenuQuestsScreen : MainMenuBaseScreen, Network.Client.INetworkResponseListener, IQuestsProvider
	{
		private GUIQuestsController _screenController;

		public MainMenuQuestsScreen(IScreenHolder screenHolder, IContextHolder contextHolder) : base(screenHolder, contextHolder)
		{
			_type = ScreenType.Quests;
			_isModal = false;
		}

		/// <summary>
		/// Local UTC time shifted by the stored server delta, e.g. a delta of +5 seconds puts the
		/// result 5 seconds ahead of the device clock.
		/// </summary>
		DateTime IQuestsProvider.CurrentServerTime
		{
			get
			{
				return DateTime.UtcNow + _contextHolder.playerData.ServerTimeDelta.Get();
			}
		}

		/// <summary>
		/// Sends GET_SLOTS without a payload; a null request shows a "can't send" alert, and only
		/// an OK response reaches the callback.
		/// </summary>
		void IQuestsProvider.GetSlots(Action<Shared.Protocol.Quests.SlotsInfo> action)
		{
			var request = _contextHolder.network.SendQuery(Common.MetaGame.MetaCommand.QUESTS, 
			                              (byte)Shared.Protocol.MetaMethod.GET_SLOTS, 
			                              null, 
			                              this);

			if (request != null)
			{
				request.SetOwner(this);

				request.ResponseHandler((msg) =>
					{
						switch (msg.ResponseState)
						{
							case Common.MetaGame.Error.OK:
								var slotsInfoResponse =  msg.ResponseData as Shared.Protocol.Quests.GetSlotsInfoResponse;
								action.Invoke(slotsInfoResponse.Slots);
								break;
							default:
								ShowErrorAlert(I2.Loc.ScriptLocalization.errors.unable_to_download_quest_title, 
					               I2.Loc.ScriptLocalization.errors.unable_to_download_quest_text);
								break;
						}
					}
				);
			}
			else
			{
				ShowErrorAlert(I2.Loc.ScriptLocalization.errors.cant_send_request_title, 
				               I2.Loc.ScriptLocalization.errors.cant_complete_send_text);
			}
		}

		/// <summary>
		/// Sends a CHECK_SLOTS request for the single slot. The callback runs only when the
		/// response, its Rewards and BaseRewards are all non-null. If Rewards exists but
		/// BaseRewards is null, neither the callback nor an alert runs.
		/// </summary>
		void IQuestsProvider.CompleteSlot(int slotID, Action<Shared.Protocol.Quests.SlotsInfo, Shared.Protocol.Rewards.RewardInfo[]> action)
		{
			Log.d("slot should be completed here {0}", slotID);
			var request = new Shared.Protocol.Quests.CheckSlotsRequest();
			request.slotIds = new int[]{ slotID };

			var message= _contextHolder.network.SendQuery(Common.MetaGame.MetaCommand.QUESTS,
			                              (byte)Shared.Protocol.MetaMethod.CHECK_SLOTS,
			                              request,
			                              this);

			if (message != null)
			{
				message.ResponseHandler((msg) =>
					{
						switch (msg.ResponseState)
						{
							case Common.MetaGame.Error.OK:
								var response = msg.ResponseData as Shared.Protocol.Quests.CheckSlotsResponse;

								if (response != null && response.Rewards != null)
								{
									var rewards = response.Rewards.BaseRewards;

									if(rewards != null)
									{
										for(int i = 0; i < rewards.Length; i++)
										{
											Log.d("Reward ({0}): type = {1} subtype = {2} value = {3}",
												i, rewards[i].Type, rewards[i].Subtype, rewards[i].Value);
										}

										action.Invoke(response.Slots, rewards);
									}
								}
								else
								{
									ShowErrorAlert(I2.Loc.ScriptLocalization.errors.unable_to_complete_quest_title, 
									               I2.Loc.ScriptLocalization.errors.unable_to_complete_quest_text);
								}

								break;
							default:
								ShowErrorAlert(I2.Loc.ScriptLocalization.errors.unable_to_complete_quest_title, 
								               I2.Loc.ScriptLocalization.errors.unable_to_complete_quest_text);
								break;
						}
					}
				);
			}
			else
			{
				ShowErrorAlert(I2.Loc.ScriptLocalization.errors.unable_to_complete_quest_title, 
				               I2.Loc.ScriptLocalization.errors.unable_to_complete_quest_text);
			}
		}

		protected override UISystem.BaseWindowController screenController
		{
			get { return _screenController; }
		}

		public override void Init()
		{
			base.Init();
			_screenController = new GUIQuestsController(_contextHolder.questsInfoProvider.QuestsDescription, 
			                                            _contextHolder.heroInfoProvider.HeroDescription);

			_screenController.Provider = this;
		}

		public override void Hide()
		{
			base.Hide();
			_screenController = null;
		}
	}
}
