/*
 * Resolves a Unity ray into a battle unit.
 */
using Shared.Battle;
using UnityEngine;
namespace Client.Visual
{
    public interface IUnitRaycaster
    {
        IUnit Raycast(Ray r);
    }
}
