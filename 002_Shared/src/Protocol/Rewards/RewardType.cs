/*
 * Reward kinds stored as bytes, from Resources 0 to PurchaseItem 4.
 */
namespace Shared.Protocol.Rewards
{
    public enum RewardType : byte
    {
        Resources = 0,
        Hero = 1,
        HeroExperience = 2,
        PlayerExperience = 3,
        PurchaseItem = 4
    }
}
