using UnityEngine;
using Xunit;

[assembly: CollectionBehavior(DisableTestParallelization = true)]

namespace Tests
{
	public class PlayerLoopTests
	{
		[Fact]
		public void DestroyAfterTimeDestroysItsObjectThroughInvokeOnTheLoop()
		{
			EngineLoop.Reset();
			GameObject go = new GameObject("fx");
			DestroyAfterTime behaviour = go.AddComponent<DestroyAfterTime>();
			behaviour.lifetime = 0.5f;
			for (int i = 0; i < 20; i++)
				EngineLoop.Step(0.02f);
			Assert.True(go);
			for (int i = 0; i < 10; i++)
				EngineLoop.Step(0.02f);
			Assert.False(go);
			Assert.Null(GameObject.Find("fx"));
		}

		/// <summary>The dev scene opened as UnityPlayer opens it, run for the seconds given at 60 frames a second.</summary>
		static void RunDevScene(string name, float seconds)
		{
			EngineLoop.Reset();
			UnityPlayer.Player.FromArgs(new[] { "--scene", "Assets/DevScenes/" + name + ".unity", "--component", name }).Boot();
			Step(seconds);
		}

		static void Step(float seconds)
		{
			for (int i = 0; i < Mathf.RoundToInt(seconds * 60f); i++)
				EngineLoop.Step(1f / 60f);
		}

		/// <summary>The FX demo's control loads its scene again by its build index once its time runs out; the scene holds a fresh control.</summary>
		[Fact]
		public void FxDemoLoadsItsSceneAgainAfterItsResetTime()
		{
			RunDevScene("FX_Demo_control", 4f);
			FX_Demo_control first = Object.FindObjectOfType<FX_Demo_control>();
			Step(2f);
			FX_Demo_control second = Object.FindObjectOfType<FX_Demo_control>();
			Assert.False(first);
			Assert.True(second.resetTime > 3f);
			Step(2f);
			Assert.Same(second, Object.FindObjectOfType<FX_Demo_control>());
		}

		/// <summary>The demolisher dashes forward, then comes back turned for its second dash.</summary>
		[Fact]
		public void DemolisherDashesThenTurns()
		{
			RunDevScene("demolisher_demo_script", 0.9f);
			Transform demolisher = Object.FindObjectOfType<demolisher_demo_script>().transform;
			Assert.True(demolisher.position.z > 1f);
			Step(1.2f);
			Assert.Equal(90f, demolisher.eulerAngles.y, 1);
		}

		/// <summary>The projectiles' explosions go away after their time: a few stand at once, not all made.</summary>
		[Fact]
		public void ProjectileExplosionsGoAway()
		{
			RunDevScene("ProjectileSpawn", 5f);
			Assert.InRange(Object.FindObjectsOfType<DestroyAfterTime>().Length, 1, 2);
		}

		/// <summary>A target at the emitter's height (the shots fly a little below it): each projectile still explodes and goes away.</summary>
		[Fact]
		public void ProjectilesAtATargetLevelWithTheEmitterExplode()
		{
			RunDevScene("ProjectileSpawn", 0f);
			Object.FindObjectOfType<ProjectileSpawn>().targetObject.localPosition = new Vector3(0f, 0f, 5f);
			Step(5f);
			Assert.InRange(Object.FindObjectsOfType<DestroyAfterTime>().Length, 1, 2);
			Assert.InRange(Object.FindObjectsOfType<ProjectileMover>().Length, 1, 3);
		}

		/// <summary>A projectile effect with acceleration factor 2, played as CharBehavior plays it, reaches its target point by the end of its lifetime.</summary>
		[Fact]
		public void ProjectileEffectReachesItsTargetPoint()
		{
			EngineLoop.Reset();
			GameObject caster = new GameObject("caster"), target = new GameObject("target");
			target.transform.position = new Vector3(0f, 0f, 10f);
			foreach (var go in new[] { caster, target })
			{
				go.SetActive(false);
				go.AddComponent<Visual.AnchorsManager>().AddAnchor(go == caster ? Shared.Constants.AnchorType.Body : Shared.Constants.AnchorType.Projectile, go.transform);
				go.SetActive(true);
			}
			new GameObject("hero").AddComponent<CharBehavior_PlayFX>().Init(caster, Shared.Constants.AnchorType.Body, new GameObject("fx"), 1f, 0f, Vector3.zero, Vector3.zero, false, Vector3.one,
				target, Shared.Constants.AnchorType.Projectile, Vector3.zero, CharBehavior.Behavior.Projectile, 0f, 2f, new System.Collections.Generic.List<CharBehavior.State>());
			float z = 0f;
			for (int i = 0; i < 60; i++)
			{
				EngineLoop.Step(0.02f);
				GameObject mover = GameObject.Find("ProjectileMover");
				if (mover != null)
					z = mover.transform.position.z;
			}
			Assert.InRange(z, 9.5f, 10.5f);
		}
	}
}
