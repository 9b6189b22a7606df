/*
 * Holds a player's buffered debug data structures as one debug record of the GUIDebug type.
 * Serialize moves the list as an array in both directions. The nested Constructor makes an empty
 * handler and fills it from the stream.
 */
using System.Collections.Generic;
using Shared.BinarySerializer;

namespace Shared.Battle.DebugBlueprints
{
    /// <summary>
    /// The XDebug messages buffered for one player, sent as one debug record and replayed in order.
    /// </summary>
    public class GUIDebugDataHandler : IDebugDataHandler
    {
        private List<IDataStruct> mData;

        public GUIDebugDataHandler(List<IDataStruct> data)
        {
            mData = data;
        }

        public List<IDataStruct> Data
        {
            get { return mData; }
        }

        DebugBlueprintType IDebugDataHandler.Type
        {
            get { return DebugBlueprintType.GUIDebug; }
        }

        bool IDataStruct.Serialize(IBinarySerializer saver)
        {
            // The list goes out as an array. On a read, a null array leaves Data null rather than
            // empty.
            IDataStruct[] items = mData != null ? mData.ToArray() : null;
            bool result = saver.Add(ref items);
            if (saver.isReader())
                mData = items != null ? new List<IDataStruct>(items) : null;
            return result;
        }

        public class Constructor : AbstractDebugUniversalBlueprintConstructor
        {
            public override IDebugDataHandler Construct(IBinarySerializer saver)
            {
                // The handler starts with no data, and the reading Serialize below fills it in
                // from the stream.
                var handler = new GUIDebugDataHandler(null);
                ((IDataStruct)handler).Serialize(saver);
                return handler;
            }
        }
    }
}
