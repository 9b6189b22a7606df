/*
 * Drives a bot's controlled unit from a small state machine. While the provider has no active unit
 * it waits, then records the unit's position and heads toward the origin. After that, each Tick
 * sends a full-strength move along the current direction, and every ten seconds the direction is
 * rotated by a random angle and reversed.
 */
using System;
using Geom2d;
using Shared;

namespace Client.Bot
{
    internal class BotAICommandGenerator
    {
        private enum STATE { STATE_BEGIN, STATE_RUN_CENTER, STATE_RUN_BASE, STATE_END };

        /// <summary>
        /// Countdown until the next direction change, reset to mChangeDirOffset each time it runs
        /// out.
        /// </summary>
        private DeltaTime mChangeDirTime;
        private DeltaTime mChangeDirOffset = DeltaTime.FromSeconds(10);

        private STATE mState;

        private Vector mInitialUnitPosition;
        private Vector mMoveDirection = Vector.Abscissa;

        Random mRandom;

        public BotAICommandGenerator(long battleId, IUserInputHandlerProvider provider)
        {
            BattleId = battleId;
            UserInputHandlerProvider = provider;
            mChangeDirTime = mChangeDirOffset;
            // Seeds from the clock's binary value truncated to int, so bots started at different
            // moments wander differently.
            mRandom = new Random((int)DateTime.UtcNow.ToBinary());
        }

        public long BattleId { get; private set; }

        private IUserInputHandlerProvider UserInputHandlerProvider { get; set; }

        public void Tick(DeltaTime dtm)
        {
            // The timer only runs once a unit has been found, so time spent waiting in STATE_BEGIN
            // does not trigger early turns.
            if (STATE.STATE_BEGIN < mState) {
                mChangeDirTime -= dtm;
                if (mChangeDirTime <= DeltaTime.Zero)
                {
                    ChangeMovementDir();
                    // Reset to the full offset rather than adding the overshoot, so a long frame
                    // delays the next turn slightly.
                    mChangeDirTime = mChangeDirOffset;
                }
            }

            switch (mState)
            {
                case STATE.STATE_BEGIN:
                    ProcessBeginState();
                    break;
                case STATE.STATE_RUN_CENTER:
                case STATE.STATE_RUN_BASE:
                    ProcessMovement(dtm);
                    break;
            }
        }

        private void ProcessMovement(DeltaTime dtm)
        {
            if (UserInputHandlerProvider.UserInputHandler != null)
            {
                // Sends no movement while the battle has not supplied an input handler.
                UserInputHandlerProvider.UserInputHandler.Move(mMoveDirection, 1f);
            }
        }

        private void ChangeMovementDir()
        {
            // Rotates by a random angle in [0, 1) radians and then negates the result, so the unit
            // turns roughly back the way it came.
            mMoveDirection = -mMoveDirection.RotateRadians((float)mRandom.NextDouble());
        }

        private void ProcessBeginState()
        {
            if (UserInputHandlerProvider.ActiveUnit != null)
            {
                mInitialUnitPosition = UserInputHandlerProvider.ActiveUnit.Position;
                // Points from the unit's start position toward the world origin: a unit at (10, 0)
                // gets the direction (-1, 0).
                mMoveDirection = (Vector.Zero - mInitialUnitPosition).Normalized();
                mState = STATE.STATE_RUN_CENTER;
            }
        }
    }
}
