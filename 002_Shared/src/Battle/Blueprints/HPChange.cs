using Shared.Battle.LogicMessages;

namespace Shared.Battle.Blueprints
{
    /// <summary>
    /// The health a target gained or lost by one hit or heal, for the number flying off it.
    /// </summary>
    public sealed class HPChange : BlueprintMessage
    {
        private ID<IEntity> mCaster;
        private ID<IEntity> mTarget;
        private int mHPDelta;

        public static HPChange Construct(ID<IEntity> caster, ID<IEntity> target, int hpDelta)
        {
            HPChange msg = Pool.ObjectPool<HPChange>.Allocate();
            msg.mCaster = caster;
            msg.mTarget = target;
            msg.mHPDelta = hpDelta;
            return msg;
        }

        public override bool Serialize(BinarySerializer.IBinarySerializer saver)
        {
            saver.Add(ref mCaster);
            saver.Add(ref mTarget);
            saver.Add(ref mHPDelta);
            return true;
        }

        public ID<IEntity> Caster { get { return mCaster; } }
        public ID<IEntity> Target { get { return mTarget; } }
        public int HPDelta { get { return mHPDelta; } }
    }
}
