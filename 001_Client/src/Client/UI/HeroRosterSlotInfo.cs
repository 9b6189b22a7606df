/*
 * Holds the values one hero roster slot displays: ID, name, level, power, portrait and role icon
 * paths, price and two colors, plus a click callback that takes a short.
 */
using System;
using Shared;

namespace Client.UI
{
	public class HeroRosterSlotInfo
	{
		public short ID;
		public string heroName;
		public short heroLevel;
		public short heroPower;
		public string heroPortraitPath;
		public string heroRoleIconPath;
		public int heroPrice;
		public UnityEngine.Color32 backgroundColor;
		public UnityEngine.Color32 foregroundColor;
		
		public Action<short> onHeroSlotClick;
	}
}
