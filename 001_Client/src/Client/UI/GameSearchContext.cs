/*
 * Holds the settings of one battle search: group membership, scene name, battle type, force-start
 * flag and the join state. The constructor and Reset set the same defaults, and Copy takes every
 * field from another instance. IsNeedToSendJoinBattleRequest turns the two group flags into the
 * decision whether this client itself asks to join.
 */
using System;
using DG.Tweening;
using UnityEngine;
using Client.Utils;
using Network.Client;
using I2.Loc;
using Shared.Meta;
using Common.MetaGame;
using Facebook.Unity;
using Shared.BinarySerializer;


namespace Client.UI
{
    public class GameSearchContext
    {
        public bool isPlayerInGroup;
        public bool isPlayerGroupOwner;
        public string SceneName;
        public Shared.Meta.BattleType Type;
        public bool isForceStart;
        public Shared.Protocol.JoinBattleState BattleState;

        public GameSearchContext()
        {
            isPlayerGroupOwner = false;
            isPlayerInGroup = false;
            SceneName = string.Empty;
            isForceStart = false;
            Type = Shared.Meta.BattleType.tutorial;
            BattleState = null;
        }

        public bool IsNeedToSendJoinBattleRequest()
        {
            // True when the player is not in a group, or is in a group and owns it; only a group
            // member who is not the owner gets false.
            return isPlayerInGroup && isPlayerGroupOwner || !isPlayerInGroup;
        }

        public void Copy(GameSearchContext other)
        {
            isPlayerInGroup = other.isPlayerInGroup;
            isPlayerGroupOwner = other.isPlayerGroupOwner;
            SceneName = other.SceneName;
            Type = other.Type;
            isForceStart = other.isForceStart;
            BattleState = other.BattleState;
        }

        /// <summary>
        /// Sets the same values as the constructor, so a reused context behaves like a new one.
        /// </summary>
        public void Reset()
        {
            isPlayerGroupOwner = false;
            isPlayerInGroup = false;
            SceneName = string.Empty;
            Type = BattleType.tutorial;
            isForceStart = false;
            BattleState = null;
        }
    }
}
