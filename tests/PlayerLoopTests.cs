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
	}
}
