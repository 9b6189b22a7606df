namespace Shared.Pool
{
    /// <summary>
    /// Base of pooled objects: Release hands the object back to the pool that allocated it.
    /// </summary>
    public abstract class Collectable : ICollectable, IReleasable
    {
        IObjectPool mOwner;

        void ICollectable.Initialize(IObjectPool owner)
        {
            mOwner = owner;
        }

        void ICollectable.Collect()
        {
            IsCollected = true;
            Collect();
        }

        void ICollectable.Restore()
        {
            IsCollected = false;
            Restore();
        }

        /// <summary>
        /// True from the time the object is collected until its pool hands it out again.
        /// </summary>
        public bool IsCollected { get; private set; }

        protected abstract void Collect();
        protected abstract void Restore();

        /// <summary>
        /// An object that came from no pool is only collected.
        /// </summary>
        public void Release()
        {
            if (mOwner == null || !mOwner.Free(this))
            {
                ((ICollectable)this).Collect();
            }
        }
    }
}
