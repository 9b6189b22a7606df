/*
 * Keeps PVE scene effects keyed by their integer ID. AddFX spawns a pooled prefab through
 * createFX, sets its transform from the data and records it. RemoveFX drops the entry and stops
 * the effect, then destroys it at once or after its fade-out. An ID must be removed before it can
 * be added again.
 */
using System.Collections.Generic;
using UnityEngine;
using Visual;
using Conversions;
using Shared.Battle;

namespace Client.Visual.Modules
{
	public class PVEFXModule
	{
		#region Private Variables

		private Transform fxsParentTransform;
		/// <summary>
		/// An entry exists only from a successful spawn until RemoveFX is called for that ID.
		/// </summary>
		private Dictionary<int, PVEFXBehaviour> fxs = new Dictionary<int, PVEFXBehaviour>();
		private GameObjectsPool pool;

		#endregion // Private Variables

		#region Constructor

		public PVEFXModule()
		{
			fxsParentTransform = new GameObject("PVE FXs").transform;
			// The pool belongs to the scene that holds the new parent object.
			pool = GameObjectsPool.InstanceForScene(fxsParentTransform.gameObject.scene);
		}

		#endregion // Constructor

		#region Public Methods

		public void AddFX(PVEFX fxData)
		{
			PVEFXBehaviour fx = null;

			// A duplicate ID is logged, and the existing effect is left untouched.
			if (fxs.TryGetValue(fxData.ID, out fx))
			{
				Log.e("PVE FX {0} with id {1} already exists", fxData.PathToPrefab, fxData.ID);
				return;
			}

			fx = createFX(fxData);

			// A failed spawn stores nothing, so a later RemoveFX for this ID logs a missing-ID
			// error.
			if (fx != null)
				fxs[fxData.ID] = fx;
		}

		public void RemoveFX(int fxID, bool immediate = false)
		{
			PVEFXBehaviour fx = null;

			if (fxs.TryGetValue(fxID, out fx))
			{
				// The entry is removed before destruction, so the same ID can be added again while
				// a delayed destroy is still running.
				fxs.Remove(fxID);
				fx.Stop();

				// A zero fade-out is handled like immediate=true, so nothing waits before
				// destruction.
				if (immediate || fx.FadeOutDuration == 0f)
				{
					fx.SelfDestroy();
				}
				else
				{
					fx.DelayedSelfDestroy();
				}
			}
			else
				Log.e("PVE FX with id {0} doesn't exist", fxID);
		}
	
		#endregion // Public Methods

		#region Private Methods

		private PVEFXBehaviour createFX(PVEFX fx)
		{
			PVEFXBehaviour fxBehaviour = pool.SpawnAndReturnComponent<PVEFXBehaviour>(fx.PathToPrefab, true);

			if (fxBehaviour != null)
			{
				// The parent is set without keeping the world position, then world position,
				// Euler-degree rotation and local scale are assigned.
				fxBehaviour.transform.SetParent(fxsParentTransform, false);
				fxBehaviour.transform.position = fx.Position.ToUnity();
				fxBehaviour.transform.rotation = Quaternion.Euler(fx.Rotation.ToUnity());
				fxBehaviour.transform.localScale = fx.Scale.ToUnity();
			}

			return fxBehaviour;
		}

		#endregion // Private Methods
	}
}
