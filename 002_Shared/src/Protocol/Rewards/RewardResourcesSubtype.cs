/*
 * Resource reward subtypes stored as bytes 0 to 3.
 */
namespace Shared.Protocol.Rewards
{
    public enum RewardResourcesSubtype : byte
    {
        Hard = 0,
        Soft = 1,
        Uncom = 2,
        Rare = 3
    }
}
