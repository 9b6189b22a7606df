namespace Shared.BinarySerializer
{
    /// <summary>
    /// A writer that keeps no data, only the size it would take; with a model factory it counts
    /// model indices the way the protocol writer writes them.
    /// </summary>
    public class DummyWriter : DataWriter
    {
        public DummyWriter(bool hasModelFactory) : base(hasModelFactory ? new Protocol.ModelFactory() : null)
        {
        }

        protected override int Reserve(int count)
        {
            EnsureCapacity(count);
            mSize += count;
            return 0;
        }
    }
}
