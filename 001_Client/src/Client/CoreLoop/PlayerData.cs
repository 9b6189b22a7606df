/*
 * Holds the signed-in player's client-side state as BindType fields, some restored from Unity
 * PlayerPrefs in the constructor and the rest set later through the public fields. Readers use the
 * read-only IReadOnlyBindType views or the explicit IPlayerInfoProvider members, which derive
 * name, ids, level and battle totals from the current CommonData. The battle counter and both FB
 * flags are written and flushed at once by their handler methods. Player id, token and the push
 * values reach PlayerPrefs only through Save. Reset deletes every PlayerPrefs key and returns the
 * prefs-backed bindings to their defaults.
 */
using System;

using Services.PushNotifications;
using Services.Statistic;

using Shared.Meta;
using static Shared.Meta.Purchases;

using UnityEngine;

using Services;

namespace Client.CoreLoop
{
    public class PlayerData : IPushNotificationDataHolder, IPlayerInfo, IPlayerData, IPlayerInfoProvider
    {
        public BindType<bool>               isFirstLaunch;
        public BindType<int>                startedBattlesCount;
        public BindType<bool>               isFirstFBRequestDidShow;
        public BindType<bool>               isFBLoginCompleted;
        
        public BindType<long>               playerID;
        public BindType<string>             playerToken;
        public BindType<ServerInfo>         metaServerInfo   = new BindType<ServerInfo>();
        public BindType<ServerInfo>         battleServerInfo = new BindType<ServerInfo>();
        public BindType<TimeSpan>           serverTimeDelta = new BindType<TimeSpan>();
        public BindType<CommonData>         commonData = new BindType<CommonData>();
        public BindType<HeroData[]>         heroData = new BindType<HeroData[]>();
        public BindType<ActiveRuneData[]>   activeRuneData = new BindType<ActiveRuneData[]>();
        public BindType<HeroRuneSetsData[]> heroRuneSetsData = new BindType<HeroRuneSetsData[]>();
        public BindType<HeroesPowers>       heroesPowersSet = new BindType<HeroesPowers>();
        public BindType<Box[]>              purchasesData = new BindType<Box[]>();
        public BindType<short[]>            requiredHeroLevelPerRuneLevel = new BindType<short[]>();
        public BindType<bool>               hasNewQuests = new BindType<bool>();
        public BindType<FriendsData>        friendsData = new BindType<FriendsData>();
        public BindType<string>             pushNotificationPlayerId = new BindType<string>();
        public BindType<bool>               pushNotificationRequestWasShown = new BindType<bool>();

        public PlayerData()
        {
            playerID = new BindType<long>();
            if (PlayerPrefs.HasKey(Constants.PLAYER_ID_KEY))
            {
                // Save writes the id with ToString, which round-trips here; a stored string that
                // is not a valid long makes long.Parse throw and the constructor fail.
                playerID.Set(long.Parse(PlayerPrefs.GetString(Constants.PLAYER_ID_KEY)));
            }

            playerToken = new BindType<string>();
            if (PlayerPrefs.HasKey(Constants.PLAYER_TOKEN_KEY))
            {
                playerToken.Set(PlayerPrefs.GetString(Constants.PLAYER_TOKEN_KEY));
            }
            
            // Starts CommonData at level 1 with other fields at their defaults, so the provider
            // getters have a value to read before the server sends real data.
            commonData.Set(new CommonData { PlayerLevel = 1 }, true);
            
            heroesPowersSet.Set(new HeroesPowers());
            // No battle yet: the cleared server info DestroyBattleState leaves, which the settings screen reads.
            battleServerInfo.Set(new ServerInfo());

            // A missing key gives an empty push id and false for the request-shown flag; that flag
            // counts any nonzero int as true.
            pushNotificationPlayerId.Set(PlayerPrefs.GetString(Constants.ONE_SIGNAL_PLAYER_ID, string.Empty));
            pushNotificationRequestWasShown.Set(PlayerPrefs.GetInt(Constants.PUSH_NOTIFICATION_REQUEST_WAS_SHOWN, 0) != 0);

            isFirstLaunch = new BindType<bool>();
            
            // Only the key's presence matters. The first construction on a fresh install stores 1
            // and reports true, and every later construction stores 0 and reports false, including
            // a second PlayerData built in the same session.
            if (PlayerPrefs.HasKey(Constants.IS_FIRST_LAUNCH))
            {
                PlayerPrefs.SetInt(Constants.IS_FIRST_LAUNCH, 0);
                PlayerPrefs.Save();
                isFirstLaunch.Set(false);
            }
            else
            {
                PlayerPrefs.SetInt(Constants.IS_FIRST_LAUNCH, 1);
                PlayerPrefs.Save();
                isFirstLaunch.Set(true);
            }

            startedBattlesCount = new BindType<int>();
            startedBattlesCount.Set(PlayerPrefs.GetInt(Constants.STARTED_BATTLES_COUNT, 0));

            isFirstFBRequestDidShow = new BindType<bool>();
            // Both FB flags count as set only when the stored int is exactly 1, which is the value
            // their handler methods write.
            isFirstFBRequestDidShow.Set(PlayerPrefs.GetInt(Constants.IS_FIRST_FB_REQUEST_DID_SHOW, 0) == 1);

            isFBLoginCompleted = new BindType<bool>();
            isFBLoginCompleted.Set(PlayerPrefs.GetInt(Constants.IS_FB_LOGIN_COMPLETED, 0) == 1);
        }

        /// <summary>
        /// A null name from CommonData becomes an empty string, so callers never get null.
        /// </summary>
        string IPlayerInfoProvider.PlayerName
        {
            get
            {
                var data = CommonData.Get();
                return data.PlayerName ?? string.Empty;
            }
        }
        
        long IPlayerInfoProvider.PlayerId
        {
            get { return playerID.Get(); }
        }
        
        string IPlayerInfoProvider.FacebookId
        {
            get
            {
                var data = CommonData.Get();
                return data.FacebookID ?? string.Empty;
            }
        }

        /// <summary>
        /// Leaves count as battles: 3 defeats, 1 leave and 5 wins give 9.
        /// </summary>
        int IPlayerInfoProvider.SyncPvPBattles
        {
            get
            {
                var data = CommonData.Get();
                return data.SyncPvpDefeats + data.SyncPvpLeaves + data.SyncPvpWins;
            }
        }

        /// <summary>
        /// The async total adds only defeats and wins: 2 defeats and 4 wins give 6.
        /// </summary>
        int IPlayerInfoProvider.AsyncPvPBattles
        {
            get
            {
                var data = CommonData.Get();
                return data.AsyncPvpDefeats + data.AsyncPvpWins;
            }
        }

        short IPlayerInfoProvider.PlayerLevel
        {
            get
            {
                var data = CommonData.Get();
                return data.PlayerLevel;
            }
        }

        int IPlayerInfoProvider.SessionOrderId
        {
            get
            {
                var data = CommonData.Get();
                return data.SessionOrderId;
            }
        }

        /// <summary>
        /// Read-only views over the same binding objects, so readers see every later Set on the
        /// underlying fields.
        /// </summary>
        public IReadOnlyBindType<bool> IsFirstLaunch                     { get { return this.isFirstLaunch; } }
        public IReadOnlyBindType<int> StartedBattlesCount                { get { return this.startedBattlesCount; } }
        public IReadOnlyBindType<bool> IsFirstFBRequestDidShow           { get { return this.isFirstFBRequestDidShow; } }
        public IReadOnlyBindType<bool> IsFBLoginCompleted                 { get { return this.isFBLoginCompleted; } }
        public IReadOnlyBindType<long> PlayerID                          { get { return this.playerID; } }
        public IReadOnlyBindType<string> PlayerToken                     { get { return this.playerToken; } }
        public IReadOnlyBindType<ServerInfo> MetaServerInfo              { get { return this.metaServerInfo; } }
        public IReadOnlyBindType<ServerInfo> BattleServerInfo            { get { return this.battleServerInfo; } }
        public IReadOnlyBindType<TimeSpan> ServerTimeDelta               { get { return this.serverTimeDelta; } }
        public IReadOnlyBindType<CommonData> CommonData                  { get { return this.commonData; } }
        public IReadOnlyBindType<HeroData[]> HeroData                    { get { return this.heroData; } }
        public IReadOnlyBindType<ActiveRuneData[]> ActiveRuneData        { get { return this.activeRuneData; } }
        public IReadOnlyBindType<HeroRuneSetsData[]> HeroRuneSetsData    { get { return this.heroRuneSetsData; } }
        public IReadOnlyBindType<HeroesPowers> HeroesPowersSet           { get { return this.heroesPowersSet; } }
        public IReadOnlyBindType<Shared.Meta.Purchases.Box[]> PurchasesData { get { return this.purchasesData; } }
        public IReadOnlyBindType<short[]> RequiredHeroLevelPerRunelevel  { get { return this.requiredHeroLevelPerRuneLevel; } }
        public IReadOnlyBindType<bool> HasNewQuests                      { get { return this.hasNewQuests; } }
        public IReadOnlyBindType<FriendsData> FriendsData                { get { return this.friendsData; } }

        public void Reset()
        {
            // DeleteAll removes every PlayerPrefs key, including IS_FIRST_LAUNCH, so the next
            // PlayerData constructed reports a first launch again. Server-fed bindings such as
            // commonData and heroData keep their current values.
            PlayerPrefs.DeleteAll();
            PlayerPrefs.Save();
            
            playerID.Set(0, false);
            playerToken.Set(string.Empty, false);
            
            pushNotificationPlayerId.Set(string.Empty, false);
            pushNotificationRequestWasShown.Set(false, false);

            isFirstLaunch.Set(true, false);
            startedBattlesCount.Set(0, false);
            isFirstFBRequestDidShow.Set(false, false);
            isFBLoginCompleted.Set(false, false);
        }

        /// <summary>
        /// Unlike the handler methods, this does not call PlayerPrefs.Save. The values sit in
        /// Unity's prefs store until a later PlayerPrefs.Save or Unity's own save on a normal quit.
        /// </summary>
        public void Save()
        {
            PlayerPrefs.SetString(Constants.PLAYER_ID_KEY, playerID.Get().ToString());
            PlayerPrefs.SetString(Constants.PLAYER_TOKEN_KEY, playerToken.Get());

            PlayerPrefs.SetString(Constants.ONE_SIGNAL_PLAYER_ID, pushNotificationPlayerId.Get());
            PlayerPrefs.SetInt(Constants.PUSH_NOTIFICATION_REQUEST_WAS_SHOWN, pushNotificationRequestWasShown.Get() ? 1 : 0);
        }

        public void HandleBattleStart()
        {
            // The counter goes up in memory first, then is stored and flushed at once, e.g. 4
            // becomes 5 both in the binding and on disk.
            startedBattlesCount.Set(startedBattlesCount.Get() + 1);
            PlayerPrefs.SetInt(Constants.STARTED_BATTLES_COUNT, startedBattlesCount.Get());
            PlayerPrefs.Save();
        }

        public void HandleFirstFBRequestShow()
        {
            PlayerPrefs.SetInt(Constants.IS_FIRST_FB_REQUEST_DID_SHOW, 1);
            isFirstFBRequestDidShow.Set(true);
            PlayerPrefs.Save();
        }

        /// <summary>
        /// The stored int and the binding both follow isCompleted, so passing false clears a login
        /// that was recorded earlier.
        /// </summary>
        public void FBLoginComplete(bool isCompleted)
        {
            PlayerPrefs.SetInt(Constants.IS_FB_LOGIN_COMPLETED, isCompleted ? 1 : 0);
            isFBLoginCompleted.Set(isCompleted, true);
            PlayerPrefs.Save();
        }

        /// <summary>
        /// Unlike the read-only views, these two expose writable bindings for push-notification
        /// code, and Save persists whatever values are set on them.
        /// </summary>
        public BindType<string> PushNotificationPlayerId
        {
            get { return this.pushNotificationPlayerId; }
        }

        public BindType<bool> PushNotificationRequestWasShown
        {
            get { return this.pushNotificationRequestWasShown; }
        }
    }
}
