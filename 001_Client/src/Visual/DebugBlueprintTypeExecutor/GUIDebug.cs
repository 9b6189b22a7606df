/*
 * Applies GUI debug messages to a blueprint viewer. Execute walks the handler's message list in
 * order and matches each entry by its runtime type to one viewer call: instantiating or destroying
 * a prefab, setting text, or setting or removing an entity property. Entries of any other type are
 * skipped. The nested Constructor builds the executor only when the handler's Type is GUIDebug,
 * and it logs an error and returns null otherwise.
 */
using Shared.Battle.DebugBlueprints;
using Client.Visual;
using System;
using Shared;

namespace Visual.DebugBlueprintTypeExecutor
{
    public class GUIDebug : AbstractDebugBlueprintTypeExecutor
    {
        /// <summary>
        /// The Constructor compares against this value to accept a handler.
        /// </summary>
        public static DebugBlueprintType Type { get { return DebugBlueprintType.GUIDebug; } }

        public GUIDebug(GUIDebugDataHandler data)
        {
            Data = data;
        }

        private GUIDebugDataHandler Data;

        public override void Execute(IBlueprintViewer viewer)
        {
            // Data is null when the handler reported the GUIDebug type but was not a
            // GUIDebugDataHandler, because the constructor uses an as cast. Execute then does
            // nothing.
            if (Data != null)
            {
                // Messages are applied in list order, so a destroy placed after an instantiate
                // with the same GUID removes that instance.
                foreach (var layerBluePrint in Data.Data)
                {
                    //XDebug
                    if (layerBluePrint is XDebug.InstantiatePrefabMessage)
                    {
                        var blueprint = layerBluePrint as XDebug.InstantiatePrefabMessage;
                        // Copies the message's x, y, z into a Unity Vector3 for the viewer.
                        viewer.XDebug.InstantiatePrefab(blueprint.GUID, blueprint.Path, new UnityEngine.Vector3( blueprint.Position.x, blueprint.Position.y, blueprint.Position.z), blueprint.Duration);
                    }
                    else if (layerBluePrint is XDebug.DestroyInstance)
                    {
                        var blueprint = layerBluePrint as XDebug.DestroyInstance;
                        viewer.XDebug.DestroyInstance(blueprint.GUID);
                    }
                    else if (layerBluePrint is XDebug.SetTextMessage)
                    {
                        var blueprint = layerBluePrint as XDebug.SetTextMessage;
                        viewer.XDebug.SetText(blueprint.ID, blueprint.TextPath, blueprint.Text);
                    }
                    //Debug
                    else if (layerBluePrint is XDebug.SetEntityProperty)
                    {
                        var blueprint = layerBluePrint as XDebug.SetEntityProperty;
                        // Entity property messages go to viewer.Debug, while the three messages
                        // above go to viewer.XDebug.
                        viewer.Debug.SetEntityProperty(blueprint.ID, blueprint.Property, blueprint.Value);
                    }
                    else if (layerBluePrint is XDebug.RemoveEntityProperty)
                    {
                        var blueprint = layerBluePrint as XDebug.RemoveEntityProperty;
                        viewer.Debug.RemoveEntityProperty(blueprint.ID, blueprint.Property);
                    }
                }
            }
        }

        public class Constructor : DebugBlueprintTypeExecutorCtr
        {
            public override AbstractDebugBlueprintTypeExecutor Construct(IDebugDataHandler bluePrint)
            {
                if (bluePrint.Type == GUIDebug.Type)
                {
                    // The as cast yields null when the object is not a GUIDebugDataHandler, and
                    // Execute tolerates that.
                    return new GUIDebug(bluePrint as GUIDebugDataHandler);
                }
                else
                {
                    Log.e("Unknown DebugBlueprintType {0}", bluePrint.Type);
                }

                return null;
            }
        }
    }
}
