/*
 * Records that a unit was spawned, holding the unit's id and level. One constructor sets the
 * fields directly. The other, used by the nested Constructor factory, fills them by running
 * Serialize against a reading serializer, so the same Add calls define both the written and the
 * read layout. The Type property tags the record as UnitSpawned.
 */
using System;

namespace Shared.Battle.DebugBlueprints
{
    public class UnitSpawnedDebugBlueprint : BinarySerializer.IDataStruct, IDebugDataHandler
    {
        private ID<IEntity> mUnitId;
        private int mLevel;

        public UnitSpawnedDebugBlueprint(ID<IEntity> unitId, int level)
        {
            mUnitId = unitId;
            mLevel = level;
        }

        public UnitSpawnedDebugBlueprint(BinarySerializer.IBinarySerializer saver)
        {
            ((BinarySerializer.IDataStruct)this).Serialize(saver);
        }

        /// <summary>
        /// The unit id goes first, then the level. Changing this order breaks reading data written
        /// with the old order.
        /// </summary>
        bool BinarySerializer.IDataStruct.Serialize(BinarySerializer.IBinarySerializer saver)
        {
            saver.Add(ref mUnitId);
            saver.Add(ref mLevel);

            return true;
        }

        DebugBlueprintType IDebugDataHandler.Type
        {
            get { return DebugBlueprintType.UnitSpawned; }
        }

        public ID<IEntity> UnitId
        {
            get { return mUnitId; }
        }

        public int Level
        {
            get { return mLevel; }
        }
        
        public class Constructor : AbstractDebugUniversalBlueprintConstructor
        {
            public Constructor()
            {
            }

            public override IDebugDataHandler Construct(BinarySerializer.IBinarySerializer saver)
            {
                return new UnitSpawnedDebugBlueprint(saver);
            }
        }
    }
}
