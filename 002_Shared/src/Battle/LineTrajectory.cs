namespace Shared.Battle
{
    /// <summary>
    /// The straight path between two targets; the endpoints are read from the world at each
    /// sample, so a path to a unit follows it.
    /// </summary>
    public class LineTrajectory : ITrajectory
    {
        private readonly UniversalTarget mFrom;
        private readonly UniversalTarget mTo;

        public LineTrajectory(UniversalTarget from, UniversalTarget to)
        {
            mFrom = from;
            mTo = to;
        }

        public UniversalTarget From { get { return mFrom; } }
        public UniversalTarget To { get { return mTo; } }

        public Geom2d.Vector Position(IWorldView world, float progress)
        {
            Geom2d.Vector from = mFrom.Position(world);
            return from + (mTo.Position(world) - from) * progress;
        }

        public float Length(IWorldView world)
        {
            return (mTo.Position(world) - mFrom.Position(world)).Magnitude();
        }

        public LineTrajectory Clone()
        {
            return new LineTrajectory(mFrom, mTo);
        }
    }
}
