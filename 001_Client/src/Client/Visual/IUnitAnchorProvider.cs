/*
 * Looks up a transform for a unit ID and an anchor type.
 */
using Shared;
using Shared.Battle;
using UnityEngine;
namespace Client.Visual
{
    public interface IUnitAnchorProvider
    {
        Transform AnchorForUnit(ID<IEntity> unitID, Shared.Constants.AnchorType anchorType);
    }
}
