/*
 * Core-loop state for quitting the application; its Enter and Exit hooks do nothing when the state
 * machine switches in or out.
 */
using Shared;

namespace Client.CoreLoop
{
    public class ApplicationQuitState : BaseState<CoreLoopStateMachine, CoreLoopState>
    {
        public ApplicationQuitState(CoreLoopStateMachine context)
            : base(context)
        {
        }

        public override void Enter()
        {}


        public override void Exit()
        {}

    }
}
