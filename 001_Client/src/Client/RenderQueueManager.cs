/*
 * Splits Unity's render queue into consecutive bands, one for each RenderOrder, around a one-slot
 * TransparentMiddle band at 3000. Bands listed before it in the enum are laid out downward and
 * bands after it upward. This gives MapGeometryBottom 2800, TransparentBottom 2900, TransparentTop
 * 3001, HealthText 3101, MapGeometryTop 3102 and Gui 3202. Acquire returns a per-band copy of a
 * material whose renderQueue falls inside the band. Each prototype gets one cached copy per band.
 */
using System;
using System.Collections.Generic;
using Client;
using Client.Utils;
using DBG;
using UnityEngine;
using UnityEngine.SceneManagement;
using Diagnostics = DBG.Diagnostics;

namespace Client {
	public class RenderQueueManager : NotSingleton<RenderQueueManager> {
		public enum RenderOrder
		{
			MapGeometryBottom,
			TransparentBottom,
			TransparentMiddle,
			TransparentTop,
			HealthText,
			MapGeometryTop,
			Gui
		}

		private const RenderOrder mDefaultOrder = RenderOrder.TransparentMiddle;
		private readonly RQBand[] mRQBands;

		/// <summary>
		/// Used as the array length and as the bound for indexes, which assumes the enum values run
		/// 0..n-1 with no gaps.
		/// </summary>
		private static readonly int mRQBandsNumber = Enum.GetNames(typeof(RenderOrder)).Length;

		public RenderQueueManager()
		{
			// The layout below assumes TransparentMiddle covers exactly queue 3000 with a single
			// slot.
			Diagnostics.Assert(RednderQueueBandSize(RenderOrder.TransparentMiddle) == 1);
			mRQBands = new RQBand[mRQBandsNumber];
			mRQBands[(int)RenderOrder.TransparentMiddle] = new RQBand(3000, 1);

			// Walks downward to MapGeometryBottom and stops when the enum value drops below 0.
			// Each band ends where the band above it starts.
			for (RenderOrder order = RenderOrder.TransparentBottom; order >= 0; order--)
			{
				int bandSize = RednderQueueBandSize(order);
				mRQBands[(int)order] = new RQBand(mRQBands[((int)order)+1].BandRQPosition - bandSize, bandSize);
			}
			// Walks upward through the remaining orders. Each band starts right after the end of
			// the previous band.
			for (RenderOrder order = RenderOrder.TransparentTop; (int)order < mRQBandsNumber; order++)
			{
				int bandSize = RednderQueueBandSize(order);
				RQBand lastBand = mRQBands[(int)order - 1];
				mRQBands[(int) order] = new RQBand(lastBand.BandRQPosition + lastBand.BandSize, bandSize);
			}
		}

		public static int RednderQueueBandSize(RenderOrder order)
		{
			switch (order)
			{
				case RenderOrder.MapGeometryBottom:
					return 100;
				case RenderOrder.TransparentBottom:
					return 100;
				case RenderOrder.TransparentMiddle:
					return 1;
				case RenderOrder.TransparentTop:
					return 100;
				case RenderOrder.MapGeometryTop:
					return 100;
				case RenderOrder.HealthText:
					return 1;
				case RenderOrder.Gui:
					return 10;
				default:
					Log.e("Unknown RenderOrder value '{0}'", order);
					return 0;
			}
		}

		public int RQPositionOf(RenderOrder placement)
		{
			int index = (int) placement;
			Diagnostics.Assert(index >= 0 && index < mRQBandsNumber);
			// An out-of-range order falls back to 3000, the TransparentMiddle position.
			return index >= 0 && index < mRQBandsNumber ? mRQBands[index].BandRQPosition : 3000;
		}

		public Material Acquire(Material prototype, RenderOrder placement)
		{
			int index = (int) placement;
			Diagnostics.Assert(index >= 0 && index < mRQBandsNumber);
			return index >= 0 && index < mRQBandsNumber ? mRQBands[index].Acquire(prototype) : prototype;
		}

		protected override void InitByScene(Scene scene)
		{
		}

		/// <summary>
		/// Slots run from BandRQPosition to BandRQPosition + BandSize - 1.
		/// </summary>
		private class RQBand
		{
			private readonly int mBandPosInQueue;
			private readonly int mBandSize;

			private int mCursor;
			/// <summary>
			/// Copies made by this band. Passing one of them back returns it unchanged, so a
			/// material that is already a band copy is not copied again.
			/// </summary>
			private readonly HashSet<Material> mAllocatedMaterials = new HashSet<Material>();
			private readonly Dictionary<Material, Material> mTable = new Dictionary<Material, Material>();

			public RQBand(int bandPosInQueue, int bandSize)
			{
				mBandPosInQueue = bandPosInQueue;
				mBandSize = bandSize;
				mCursor = 0;
			}

			public int BandRQPosition { get { return mBandPosInQueue; } }

			public int BandSize { get { return mBandSize; } }

			public Material Acquire(Material prototype)
			{
				// A null prototype is returned unchanged.
				if (prototype == null || mAllocatedMaterials.Contains(prototype))
					return prototype;
				Material result;
				if (!mTable.TryGetValue(prototype, out result))
				{
					result = Material.Instantiate(prototype);
					// The cursor moves only for new prototypes and wraps around. In
					// TransparentBottom (2900, size 100), the 1st prototype gets 2900, the 2nd
					// 2901, and the 101st gets 2900 again.
					result.renderQueue = mBandPosInQueue + ((mCursor++) % mBandSize);
					mAllocatedMaterials.Add(result);
					mTable.Add(prototype, result);
				}
				return result;
			}
		}
	}
}
