/*
 * Merges player-context messages from the meta server into the shared PlayerData. Each handler
 * casts the response to its expected type and returns without changing anything when the cast
 * fails. Common data is replaced whole. Heroes, active runes and rune sets are merged into the
 * arrays PlayerData already holds: entries are matched by ID and updated in place, and new ones
 * are appended by copying into a larger array. StartupData reuses the hero and common handlers for
 * the parts embedded in it.
 */
using Shared;

using Shared.Protocol;
using Shared.Protocol.PlayerContext;

using Shared.BinarySerializer;

using Network;
using Network.Client;

using Common;
using Common.MetaGame;

using Client.CoreLoop;

public class PlayerContextGlobalHandler : BaseNetworkGlobalHandler
{
    public PlayerContextGlobalHandler(MetaNetwork net, PlayerData playerData, SheduledTaskQueue taskQueue) : base(net, playerData, taskQueue)
    {
        RegisterHandler(PlayerContext.COMMON, UpdateCommonData);
        RegisterHandler(PlayerContext.HEROES, UpdateHeroes);
        RegisterHandler(PlayerContext.HERORUNE, UpdateRunes);
        RegisterHandler(PlayerContext.HERORUNESETS, UpdateRuneSets);
        RegisterHandler(PlayerContext.STARTUPDATA, StartupData);
        RegisterHandler(PlayerContext.HERORUNESDATA, HeroRunesData);
        RegisterHandler(PlayerContext.PLAYERQUESTS, UpdateQuests);
        RegisterHandler(PlayerContext.HEROSPELLS, UpdatePowers);
        RegisterHandler(PlayerContext.PVEMISSIONS, UpdatePveMissions);
    }
    
    /// <summary>
    /// Builds a fresh CommonData from every field of the message, so the values it sets replace the
    /// previous common data entirely.
    /// </summary>
    void UpdateCommonData(IDataStruct response)
    {
        var result = response as Shared.Protocol.PlayerContext.Common;
        
        if(result == null)
        {
            return;
        }
        
        CommonData commonData = new CommonData();
        
        commonData.PlayerName = result.PlayerName;
        commonData.FacebookID = result.FacebookId;
        commonData.Conversions = result.Conversions;
        commonData.PlayerLevel = result.Level;
        commonData.BattleId = result.BattleId;
        commonData.WaitMakeTeam = result.WaitMakeTeam;
        commonData.CoinsBalance = result.CoinsBalance;
        commonData.UncomBalance = result.UncomBalance;
        commonData.GemsBalance = result.GemsBalance;
        commonData.RareBalance = result.RareBalance;
        commonData.SyncPvpWins = result.SyncPvpWins;
        commonData.SyncPvpDefeats = result.SyncPvpDefeats;
        commonData.SyncPvpLeaves = result.SyncPvpLeaves;
        commonData.AsyncPvpDefeats = result.AsyncPvpDefeats;
        commonData.AsyncPvpWins = result.AsyncPvpWins;
        commonData.SessionOrderId = result.SessionOrderId;
        
        _playerData.commonData.Set(commonData, true);
        
        Log.i("Protocol.Common: {0}", result);
    }
    
    /// <summary>
    /// Merges incoming heroes by ID. Heroes absent from the message keep their old values, matched
    /// heroes get new level, rune level and experience, and unmatched ones are appended. For
    /// example, old IDs [3,7] with incoming [7,9] give flags [1,0] and newSize 3; hero 7 is updated
    /// and the result is [3,7,9]. Two incoming items with the same unknown ID are both appended.
    /// </summary>
    void UpdateHeroes(IDataStruct response)
    {
        var result = response as Heroes;
        
        if(result == null)
        {
            return;
        }

        var oldHeroes = _playerData.heroData.Get();
        // No stored heroes yet counts as an empty list, so every incoming hero is appended.
        if(oldHeroes == null)
        {
            oldHeroes = new HeroData[0];
        }
        var newSize = oldHeroes.Length;
        // One flag per incoming item: 1 means it matched an existing hero, and 0 means it still
        // has to be appended in the second pass.
        var newData = new byte[result.Items.Length];
        for(short i = 0; i < newData.Length; i++)
        {
            newData[i] = 0;
        }
        var found = false;
        for(short j = 0; j < result.Items.Length; j++)
        {
            found = false;
            for(short i = 0; i < oldHeroes.Length; i++)
            {
                if(result.Items[j].Id == oldHeroes[i].ID)
                {
                    oldHeroes[i].Level = result.Items[j].Level;
                    oldHeroes[i].RunesLevel = result.Items[j].RunesLevel;
                    oldHeroes[i].experience = result.Items[j].Experience;
                    oldHeroes[i].experienceStartLevel = result.Items[j].ExperienceStartLevel;
                    oldHeroes[i].experienceEndLevel = result.Items[j].ExperienceEndLevel;

                    newData[j] = 1;
                    found = true;
                }
            }
            if(!found)
            {
                newSize++;
            }
        }
        
        // Old heroes keep their positions and order; new ones follow in message order, with h
        // tracking the next free slot.
        var heroesData = new HeroData[newSize];
        
        int h = 0;
        for(int i = 0; i < oldHeroes.Length; i++)
        {
            heroesData[i] = oldHeroes[i];
        }
        
        h = oldHeroes.Length;
        
        for(short j = 0; j < result.Items.Length; j++)
        {
            if(newData[j] == 0)
            {
                HeroData data = new HeroData();
                
                data.ID = result.Items[j].Id;
                data.Level = result.Items[j].Level;
                data.RunesLevel = result.Items[j].RunesLevel;
                data.experience = result.Items[j].Experience;
                data.experienceStartLevel = result.Items[j].ExperienceStartLevel;
                data.experienceEndLevel = result.Items[j].ExperienceEndLevel;
                
                heroesData[h] = data;
                h++;
            }
        }
        
        _playerData.heroData.Set(heroesData, true);
        
        Log.i("Protocol.Heroes: {0}", result);
    }
    
    /// <summary>
    /// Handles one hero's active runes per message. A hero with no entry gets a new one holding the
    /// message's rune IDs. For a known hero the message IDs are appended after the existing runes,
    /// so hero 5 holding [1,2] plus a message with [3] ends up with [1,2,3]. Only RuneID is filled
    /// in each RuneData.
    /// </summary>
    void UpdateRunes(IDataStruct response)
    {
        var result = response as HeroActiveRunes;
        if(result == null)
        {
            return;
        }

        var data = _playerData.activeRuneData.Get();
        if(data == null)
        {
            data = new ActiveRuneData[0];
        }

        short foundActiveRuneDataInd = -1;
        for(byte i = 0; i < data.Length; i++)
        {
            if(data[i].HeroID == result.HeroId)
            {
                foundActiveRuneDataInd = i;
                break;
            }
        }

        if(foundActiveRuneDataInd < 0)
        {
            var activeRuneData = new ActiveRuneData();
            activeRuneData.HeroID = result.HeroId;
            activeRuneData.Runes = new RuneData[result.Items.Length];

            RuneData runeData;
            for(byte j = 0; j < result.Items.Length; j++)
            {
                runeData = new RuneData();
                runeData.RuneID = result.Items[j].Id;

                activeRuneData.Runes[j] = runeData;
            }

            // The new hero entry goes last, after a copy of all the existing entries.
            ActiveRuneData[] newActiveRuneData = new ActiveRuneData[data.Length + 1];
            for(short j = 0; j < data.Length; j++)
            {
                newActiveRuneData[j] = data[j];
            }
            newActiveRuneData[newActiveRuneData.Length - 1] = activeRuneData;

            data = newActiveRuneData;
        }
        else
        {
            var modifyingActiveRuneData = data[foundActiveRuneDataInd];

            RuneData[] newRuneData = new RuneData[modifyingActiveRuneData.Runes.Length + result.Items.Length];
            for(int j = 0; j < modifyingActiveRuneData.Runes.Length; j++)
            {
                newRuneData[j] = modifyingActiveRuneData.Runes[j];
            }

            for(int j = 0; j < result.Items.Length; j++)
            {
                RuneData updatingRuneData = new RuneData();
                updatingRuneData.RuneID = result.Items[j].Id;

                newRuneData[j + modifyingActiveRuneData.Runes.Length] = updatingRuneData;
            }

            modifyingActiveRuneData.Runes = newRuneData;
            // Writing the element back keeps the change whether ActiveRuneData is a struct or a
            // class.
            data[foundActiveRuneDataInd] = modifyingActiveRuneData;
        }

        _playerData.activeRuneData.Set(data, true);

        Log.i("Protocol.HeroActiveRunes: {0}", result);
    }
    
    /// <summary>
    /// For each incoming set, finds or creates the hero's entry, then finds the set by RuneSetID. A
    /// found set gets its name, default flag and rune list replaced, not appended to. An unknown
    /// set is appended to that hero's list. Sets of the same hero not named in the message are left
    /// unchanged.
    /// </summary>
    void UpdateRuneSets(IDataStruct response)
    {
        var result = response as HeroRuneSets;
        
        if(result == null)
        {
            return;
        }
        
        var heroRuneSetsData = _playerData.heroRuneSetsData.Get();
        if(heroRuneSetsData == null)
        {
            heroRuneSetsData = new HeroRuneSetsData[0];
        }

        for(byte i = 0; i < result.Items.Length; i++)
        {
            var updatingRuneSet = result.Items[i];
            
            int foundHeroRuneSetsDataInd = -1;
            for(byte j = 0; j < heroRuneSetsData.Length; j++)
            {
                if(updatingRuneSet.HeroId == heroRuneSetsData[j].HeroID)
                {
                    foundHeroRuneSetsDataInd = j;
                    break;
                }
            }
            
            if(foundHeroRuneSetsDataInd < 0)
            {
                var heroRuneSet = new HeroRuneSetsData();
                heroRuneSet.HeroID = updatingRuneSet.HeroId;
                heroRuneSet.RuneSets = new RuneSetData[0];
                
                var newHeroRuneSetsData = new HeroRuneSetsData[heroRuneSetsData.Length + 1];
                for(byte j = 0; j < heroRuneSetsData.Length; j++)
                {
                    newHeroRuneSetsData[j] = heroRuneSetsData[j];
                }
                // The newly appended hero entry's index is reused below, so the set lookup works
                // on it like an existing entry with no sets.
                foundHeroRuneSetsDataInd = newHeroRuneSetsData.Length - 1;
                newHeroRuneSetsData[foundHeroRuneSetsDataInd] = heroRuneSet;
                heroRuneSetsData = newHeroRuneSetsData;
            }
            
            var modifyingHeroRuneSet = heroRuneSetsData[foundHeroRuneSetsDataInd];
            
            int foundRuneSetDataInd = -1;
            for(byte j = 0; j < modifyingHeroRuneSet.RuneSets.Length; j++)
            {
                if(modifyingHeroRuneSet.RuneSets[j].RuneSetID == updatingRuneSet.Id)
                {
                    foundRuneSetDataInd = j;
                    break;
                }
            }
            RuneSetData modifyingRuneSet;
            
            if(foundRuneSetDataInd < 0)
            {
                modifyingRuneSet = new RuneSetData();
                modifyingRuneSet.Name = updatingRuneSet.Name;
                modifyingRuneSet.RuneSetID = updatingRuneSet.Id;
                modifyingRuneSet.IsDefault = updatingRuneSet.IsDefault;
                modifyingRuneSet.Runes = new RuneData[updatingRuneSet.Runes.Items.Length];
                
                RuneData runeData;
                var updatingRuneSetItems = updatingRuneSet.Runes.Items;
                for(byte j = 0; j < updatingRuneSetItems.Length; j++)
                {
                    runeData = new RuneData();
                    runeData.RuneID = updatingRuneSetItems[j].Id;
                    
                    modifyingRuneSet.Runes[j] = runeData;
                }
                
                RuneSetData[] newRuneSetData = new RuneSetData[modifyingHeroRuneSet.RuneSets.Length + 1];
                for(byte j = 0; j < modifyingHeroRuneSet.RuneSets.Length; j++)
                {
                    newRuneSetData[j] = modifyingHeroRuneSet.RuneSets[j];
                }
                newRuneSetData[newRuneSetData.Length - 1] = modifyingRuneSet;
                modifyingHeroRuneSet.RuneSets = newRuneSetData;
            }
            else
            {
                // RuneSetID stays as it is; only the name, the default flag and the runes are
                // rebuilt from the message.
                modifyingRuneSet = modifyingHeroRuneSet.RuneSets[foundRuneSetDataInd];
                modifyingRuneSet.Name = updatingRuneSet.Name;
                modifyingRuneSet.IsDefault = updatingRuneSet.IsDefault;
                modifyingRuneSet.Runes = new RuneData[updatingRuneSet.Runes.Items.Length];
                
                RuneData runeData;
                var updatingRuneSetItems = updatingRuneSet.Runes.Items;
                for(byte j = 0; j < updatingRuneSetItems.Length; j++)
                {
                    runeData = new RuneData();
                    runeData.RuneID = updatingRuneSetItems[j].Id;
                    
                    modifyingRuneSet.Runes[j] = runeData;
                }
                
                modifyingHeroRuneSet.RuneSets[foundRuneSetDataInd] = modifyingRuneSet;
            }
            
            // The write-back keeps the changes to the hero entry whether HeroRuneSetsData is a
            // struct or a class.
            heroRuneSetsData[foundHeroRuneSetsDataInd] = modifyingHeroRuneSet;
        }
        
        _playerData.heroRuneSetsData.Set(heroRuneSetsData, true);
        
        Log.i("Protocol.HeroRuneSets: {0}", result);
    }
    
    /// <summary>
    /// Applies the embedded heroes, then the common data, then the rune-level table. The two
    /// handlers null-check their own argument, so a missing part is skipped without stopping the
    /// rest.
    /// </summary>
    void StartupData(IDataStruct response)
    {
        var result = response as StartupData;
        
        if(result == null)
        {
            return;
        }
        
        UpdateHeroes(result.HeroesData);
        UpdateCommonData(result.CommonData);
        _playerData.requiredHeroLevelPerRuneLevel.Set(result.RequiredHeroLevelsPerRuneLevel, true);
        
        Log.i("Protocol.StartupData: {0}", result);
    }
    
    void HeroRunesData(IDataStruct response)
    {
        var result = response as HeroRunesData;
        
        if(result == null)
        {
            return;
        }
        
        Log.i("Protocol.HeroRunesData: {0}", result);
    }
    
    void UpdateQuests(IDataStruct response)
    {
        var result = response as Quests;
        
        if(result == null)
        {
            return;
        }
        
        // The flag is true whenever at least one quest is reported completed, and false when the
        // count is zero or negative.
        _playerData.hasNewQuests.Set(result.CompletedQuestsCount > 0, true);
        
        Log.i("Protocol.Quests: {0}", result);
    }
    
    void UpdatePowers(IDataStruct response)
    {
        var result = response as HeroSpells;
        
        if(result == null)
        {
            return;
        }

        // Reinitialises the existing HeroesPowersSet from the message, so PlayerData must already
        // hold a non-null set.
        _playerData.HeroesPowersSet.Get().Init(result);
        
        Log.i("Protocol.HeroSpells: {0}", result);
    }
    
    void UpdatePveMissions(IDataStruct response)
    {
        var result = response as PveMissions;
        
        if(result == null)
        {
            return;
        }
        
        Log.i("Protocol.PveMissions: {0}", result);
    }
    
    public override MetaCommand GetMetaCommandHandlerType()
    {
        return MetaCommand.PLAYER_CONTEXT;
    }
}
