/*
 * Records which unit was killed as a one-field debug record. It is built either from the unit id
 * on the sending side or from a serializer, where Serialize fills mUnitId through its ref
 * argument. Constructor.Construct uses the serializer path.
 */
using System;

namespace Shared.Battle.DebugBlueprints
{
    public class UnitKilledDebugBlueprint : BinarySerializer.IDataStruct, IDebugDataHandler
    {
        private ID<IEntity> mUnitId;

        public UnitKilledDebugBlueprint(ID<IEntity> unitId)
        {
            mUnitId = unitId;
        }

        public UnitKilledDebugBlueprint(BinarySerializer.IBinarySerializer saver)
        {
            ((BinarySerializer.IDataStruct)this).Serialize(saver);
        }

        bool BinarySerializer.IDataStruct.Serialize(BinarySerializer.IBinarySerializer saver)
        {
            saver.Add(ref mUnitId);

            return true;
        }

        /// <summary>
        /// Fixed as UnitKilled, which distinguishes this record from the other debug blueprint
        /// kinds.
        /// </summary>
        DebugBlueprintType IDebugDataHandler.Type
        {
            get { return DebugBlueprintType.UnitKilled; }
        }

        public ID<IEntity> UnitId
        {
            get { return mUnitId; }
        }

        public class Constructor : AbstractDebugUniversalBlueprintConstructor
        {
            public Constructor()
            {
            }

            public override IDebugDataHandler Construct(BinarySerializer.IBinarySerializer saver)
            {
                return new UnitKilledDebugBlueprint(saver);
            }
        }
    }
}
