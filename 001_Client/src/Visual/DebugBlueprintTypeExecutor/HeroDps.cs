/*
 * Executor for the HeroDps debug blueprint type. It keeps the blueprint it was built from, but
 * Execute makes no viewer calls. The nested Constructor accepts only handlers whose Type is
 * HeroDps, and it logs an error and returns null for any other type.
 */
using Shared.Battle.DebugBlueprints;
using Client.Visual;
using System;

namespace Visual.DebugBlueprintTypeExecutor
{
    public class HeroDps : AbstractDebugBlueprintTypeExecutor
    {
        public static DebugBlueprintType Type {get{ return DebugBlueprintType.HeroDps; }}

        public HeroDps(HeroDPSDebugBlueprint bluePrint)
        {
            mBlueprint = bluePrint;
        }

        /// <summary>
        /// Holds the result of the as cast, which is null if the handler was not a
        /// HeroDPSDebugBlueprint.
        /// </summary>
        private HeroDPSDebugBlueprint mBlueprint;

        /// <summary>
        /// Makes no calls on the viewer.
        /// </summary>
        public override void Execute(IBlueprintViewer viewer)
        {
        }

        public class Constructor : DebugBlueprintTypeExecutorCtr
        {
            public override AbstractDebugBlueprintTypeExecutor Construct(IDebugDataHandler bluePrint)
            {
                if (bluePrint.Type == HeroDps.Type)
                {
                    // The type check runs before the cast, so a mismatched handler never reaches
                    // the constructor.
                    return new HeroDps(bluePrint as HeroDPSDebugBlueprint);
                }
                else
                {
                    Log.e("Unknow DebugBlueprintType {0}", bluePrint.Type);
                }

                return null;
            }
        }
    }
}
