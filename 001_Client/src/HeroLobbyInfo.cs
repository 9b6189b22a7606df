/*
 * Serializable lobby description of a hero: asset paths, name, ability texts and rune set data.
 * Equal and IsEmpty look only at PrefabPath, and None is the default struct, which IsEmpty reports
 * as empty because its PrefabPath is null.
 */
using System;
using Shared.Battle;
using UnityEngine;

[Serializable]
public struct HeroLobbyInfo
{
    public short DescriptionId;
    public string PrefabPath;
    public string IconPath;
    public string HeroName;
    public string RoleIconPath;
    public AbilityInfo[] AbilitiesInfo;
    public short summonerPowerID;
    public string[] RuneSetNames;
    public int defaultRuneSetIndex;
    public short RuneSetID;

    /// <summary>
    /// Two infos that differ only in other fields count as equal.
    /// </summary>
    public bool Equal(HeroLobbyInfo info)
    {
        return PrefabPath == info.PrefabPath;
    }

    public bool IsEmpty()
    {
        return string.IsNullOrEmpty(PrefabPath);
    }

    public static HeroLobbyInfo None { get { return new HeroLobbyInfo(); } }

    public struct AbilityInfo
    {
        public string AbilityIconPath;
        public string AbilityOverviewHeader;
        public string AbilityOverview;
    }
}
