/*
 * Groups a player context hero with its reward info and an icon sprite.
 */
using Shared.Protocol.Rewards;
using UnityEngine;

namespace Client.UI
{
    public struct HeroRewardInfo
    {
        public Shared.Protocol.PlayerContext.Hero Hero;
        public RewardInfo Reward;
        public Sprite Icon;
    }
}
