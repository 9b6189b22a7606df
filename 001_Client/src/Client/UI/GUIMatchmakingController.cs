/*
 * Controls the matchmaking popup window: it supplies the prefab path, relays the view's force
 * start click outward, and asks the server for online matchmaking statistics. When the window is
 * about to show, it hooks the view and requests statistics both immediately and through the
 * Director scheduler. Each response updates the view's average waiting time and raises OnStart
 * with the basket type and average time. When the window hides, it removes network handlers
 * registered for this controller and unhooks the view.
 */
using System;
using Network;
using Network.Client;
using UnityEngine;
using UISystem;
using Services.Statistic;


namespace Client.UI
{
    public class GUIMatchmakingController : GUIAlertController, INetworkResponseListener
    {
        private GUIMatchMakingView _localView;


        private readonly IMetaNetwork _network;
        private readonly IPlayerInfoProvider _playerInfoProvider;

        #region //----Externals----
        public Action OnForceStartClicked = delegate { };
        public Action<Shared.Protocol.MatchMakerBasketType, long> OnStart = delegate { };
        #endregion
        
        #region //----Getters----
        /// <summary>
        /// Cast lazily from the base View on first use and cached; it is null if the loaded view is
        /// not a GUIMatchMakingView.
        /// </summary>
        private GUIMatchMakingView localView
        {
            get
            {
                if (_localView == null)
                {
                    _localView = View as GUIMatchMakingView;
                }
                return _localView;
            }
        }
        #endregion

        #region //----Publics----
        public GUIMatchmakingController(IMetaNetwork network, IPlayerInfoProvider playerInfoProvider) 
            : base(null, UISystem.Constants.WindowType.GUI_search_battle_screen)
        {
            _network = network;
            _playerInfoProvider = playerInfoProvider;
        }

        public override string GetPathToView()
        {
            return "Assets/_DATA/GUI/windows/GUIMatchmaking/GUI_search_battle_screen.prefab";
        }

        public override void OnWindowWillShow()
        {
            base.OnWindowWillShow();
            localView.OnForceStartClicked += HandleForceStartClick;

            Director.Instance.Scheduler.Schedule(UpdateStatistic, 1);
            UpdateStatistic();
        }

        public override void OnWindowWillHide()
        {
            base.OnWindowWillHide();

            // This controller is passed as the response listener in UpdateStatistic, so its
            // handlers are removed here before the view is unhooked.
            _network.CommandHandler.RemoveLocalCommandHandlers(this, Common.MetaGame.MetaCommand.None);
            localView.OnForceStartClicked -= HandleForceStartClick;
        }
        #endregion

        #region //----Privates----
        private void HandleForceStartClick()
        {
            OnForceStartClicked();
        }
        
        protected void UpdateStatistic()
        {
            // The player's synced PvP battle count is sent as the query payload.
            Shared.Protocol.ObjectValueInt statDate = new Shared.Protocol.ObjectValueInt(_playerInfoProvider.SyncPvPBattles);
            _network.SendQuery(Common.MetaGame.MetaCommand.UpdateNetworkStat, 1, statDate, this)
                .ResponseHandler((ClientMessage msg) =>
                {
                    Shared.Protocol.OnlineStatisticsResponse statistics = msg.ResponseData as Shared.Protocol.OnlineStatisticsResponse;

                    // AvgTime is a long, as OnStart's parameter shows, and is narrowed to int for
                    // the seconds display.
                    UpdateAvgWaitingTime((int)statistics.MatchMaker.AvgTime);

                    Log.i("AVG waiting time: {0}, bascet type: {1}", (int)statistics.MatchMaker.AvgTime, statistics.MatchMaker.BasketType);

                    // OnStart is a public field and can be reassigned to null, hence this check
                    // even though it starts as an empty delegate.
                    if (OnStart != null)
                    {
                        OnStart(statistics.MatchMaker.BasketType, statistics.MatchMaker.AvgTime);
                    }
                });
        }
 

        protected void UpdateAvgWaitingTime(int seconds)
        {
            localView.SetAvgWaitingTime(seconds);
        }
        #endregion
    }
}
