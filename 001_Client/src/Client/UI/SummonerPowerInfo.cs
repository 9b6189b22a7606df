/*
 * Value type carrying one summoner power's display data from the screen controller through the
 * view and grid into each button.
 */
using UnityEngine;

namespace Client.UI
{
    public struct SummonerPowerInfo
    {
        public string iconPath;
        public short id;
        public int unlockLevel;
        public bool isUnlocked;
        public Sprite defaultIcon;
        public string name;
        public float cooldownTime;
        public string castType;
        public string description;
        public string smallTutorialPath;

        /// <summary>
        /// Copies every field; sprite and strings are shared references, not duplicated.
        /// </summary>
        public void Clone(SummonerPowerInfo info)
        {
            iconPath = info.iconPath;
            id = info.id;
            unlockLevel = info.unlockLevel;
            isUnlocked = info.isUnlocked;
            defaultIcon = info.defaultIcon;
            name = info.name;
            cooldownTime = info.cooldownTime;
            castType = info.castType;
            description = info.description;
            smallTutorialPath = info.smallTutorialPath;
        }
    }
}
