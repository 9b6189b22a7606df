/*
 * Read-only view of battle loading: overall and per-role progress, the topology, the hero set and
 * a player role.
 */
using System;
using Shared.Battle;
using UnityEngine;
namespace Client.Battle
{
	public interface ILoadBattleInfo
	{
		float Progress
		{
			get;
		}
		float ProgressForPlayer(BattleTopology.PlayerRole role);
		/// <summary>
		/// Returns all display data through out parameters, given a hero ID and a rune byte array.
		/// </summary>
		void HeroData(short heroID, byte[] Runes, out string name, out Sprite sprite, out Sprite roleTex, out Sprite[] runeIcons, out Color[] runeColors);
		BattleTopology Topology
		{
			get;
		}
		PlayerDataSet PlayerHeroSet
		{
			get;
		}
		BattleTopology.PlayerRole PlayerRole
		{
			get;
		}
	}
}
