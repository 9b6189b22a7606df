/*
 * Declares the AI state contract: each step receives a world and commands.
 */
using DBG;

namespace Shared.Battle
{
	public abstract partial class Common
	{
	    protected interface IAIState
	    {
	        void ProcessStep(IWorld world, ICommandSet commandSet);
	    }
	}
}
