/*
 * A core loop state driven by per-frame updates and fixed-step updates, each with its time delta.
 */
namespace Client.CoreLoop
{
	public interface ICoreLoopState
	{
		void Update(float deltaTime);
		void FixedUpdate(float fixedDeltaTime);
	}
}
