/*
 * Saves and loads one AI template description as named items in a StorageFolder tree. Scalar
 * settings are stored one item per key, using the FN_ constants as the keys. Target priorities go
 * into a nested folder filled by AiTEmplateTargetPriorities. Ability triggers go into a folder of
 * child folders, each named AiTriggerAbilityData.FN_TRIGGER and filled by that class. Deserialize
 * reads items by key rather than by position, so the write order in Serialize does not need to
 * match it. Both enums are stored as their int values.
 */
using Shared.BinarySerializer;


namespace Shared.Battle
{
    public abstract partial class Common
    {
        public partial class AiTemplateDescData : IDataStruct, ISerializable
        {
            /// <summary>
            /// Stored as its int value under FN_TEMPLATE_TYPE_ID, so reordering these members
            /// changes how existing saved data is read.
            /// </summary>
            public enum TemplateType
            {
                Template,
                TriggerSet
            }

            /// <summary>
            /// Stored as its int value under FN_MOVE_BY_WP, so in saved data Stand is 0,
            /// FolowPatron is 1 and MoveByWaypoints is 2.
            /// </summary>
            public enum MovementType
            {
                Stand,
                FolowPatron,
                MoveByWaypoints
            }


            /// <summary>
            /// Fills the scalar fields first, then updates the target priorities in place, then
            /// rebuilds the trigger list from scratch.
            /// </summary>
            public void Deserialize(StorageFolder from)
            {
                templateId = from.GetItemAsInt(FN_TEMPLATE_ID);
                // The cast does not check the range, so a stored int with no matching member gives
                // an unnamed enum value.
                templateType = (TemplateType)from.GetItemAsInt(FN_TEMPLATE_TYPE_ID);
                triggerSetId = from.GetItemAsInt(FN_TRIGGER_SET_ID);
                name = from.GetItemAsString(FN_NAME);
                patronTag = from.GetItemAsString(FN_PATRON);
                folowRange = from.GetItemAsFloat(FN_PFOLOW_RANGE);
                canAttack = from.GetItemAsBool(FN_CAN_ATTACK);
                atttackSlotId = from.GetItemAsInt(FN_ATTACK_SLOT_ID);
                agroRange = from.GetItemAsFloat(FN_AGRO_RANGE);
                agroRangeBase = from.GetItemAsFloat(FN_AGRO_RANGE_BASE);
                moveRange = from.GetItemAsFloat(FN_MOVE_RANGE);
                receiveSOSRange = from.GetItemAsFloat(FN_SOS_RANGE);
                agroTime = from.GetItemAsInt(FN_AGRO_TIME);
                agroDpsDelay = from.GetItemAsInt(FN_AGRO_DPS_DELAY);
                movementType = (MovementType)from.GetItemAsInt(FN_MOVE_BY_WP);
                loopedWp = from.GetItemAsBool(FN_LOOPED_WP);
                useTargetPriorities = from.GetItemAsBool(FN_USE_TARGET_PRIORITIES);

                StorageFolder targetPriorityFolder = from.GetFolder(AiTEmplateTargetPriorities.FN_TARGET_PRIORITIES);
                // When the priorities folder is absent, targetPriorities keeps whatever values it
                // already held before this call.
                if (targetPriorityFolder != null)
                {
                    targetPriorities.Deserialize(targetPriorityFolder);
                }

                // Clearing first means calling Deserialize again on the same object replaces the
                // triggers instead of appending to them. If there is no triggers folder, the list
                // ends up empty.
                abilityTriggers.Clear();
                var triggersFolder = from.GetFolder(FN_ABILITY_TRIGGERS);
                if (triggersFolder != null)
                {
                    foreach (StorageFolder triggerFolder in triggersFolder.Items)
                    {
                        // A child folder with any other name is logged and skipped, and the loop
                        // goes on to load the remaining triggers.
                        if (triggerFolder.Name != AiTriggerAbilityData.FN_TRIGGER)
                        {
                            Log.e("Ai templates descriptions, wrong trigger folder name : \"{0}\"", triggerFolder.Name);
                            continue;
                        }
                        var data = new AiTriggerAbilityData();
                        data.Deserialize(triggerFolder);
                        abilityTriggers.Add(data);
                    }

                }
            }

            /// <summary>
            /// Writes every scalar, then the priorities folder, then the triggers folder, using the
            /// same keys that Deserialize looks up.
            /// </summary>
            public void Serialize(StorageFolder to)
            {
                to.AddItem(new StorageInt(FN_TEMPLATE_ID, templateId));
                to.AddItem(new StorageInt(FN_TEMPLATE_TYPE_ID , (int)templateType));
                to.AddItem(new StorageInt(FN_TRIGGER_SET_ID, triggerSetId));
                to.AddItem(new StorageString(FN_NAME, name));
                to.AddItem(new StorageString(FN_PATRON, patronTag));
                to.AddItem(new StorageFloat(FN_PFOLOW_RANGE, folowRange));
                to.AddItem(new StorageBool(FN_CAN_ATTACK, canAttack));
                to.AddItem(new StorageInt(FN_ATTACK_SLOT_ID, atttackSlotId));
                to.AddItem(new StorageFloat(FN_AGRO_RANGE, agroRange));
                to.AddItem(new StorageFloat(FN_AGRO_RANGE_BASE, agroRangeBase));
                to.AddItem(new StorageFloat(FN_MOVE_RANGE, moveRange));
                to.AddItem(new StorageFloat(FN_SOS_RANGE, receiveSOSRange));
                to.AddItem(new StorageInt(FN_AGRO_TIME, agroTime));
                to.AddItem(new StorageInt(FN_AGRO_DPS_DELAY, agroDpsDelay));
                to.AddItem(new StorageInt(FN_MOVE_BY_WP, (int)movementType));
                to.AddItem(new StorageBool(FN_LOOPED_WP, loopedWp));
                to.AddItem(new StorageBool(FN_USE_TARGET_PRIORITIES, useTargetPriorities));

                // The priorities folder is written even when useTargetPriorities is false, so the
                // stored priority values are kept.
                var targetPrioritiesFolder = new StorageFolder(AiTEmplateTargetPriorities.FN_TARGET_PRIORITIES);
                targetPriorities.Serialize(targetPrioritiesFolder);
                to.AddItem(targetPrioritiesFolder);

                var abilityTriggersFolder = new StorageFolder(FN_ABILITY_TRIGGERS);
                // When abilityTriggers is null, no triggers folder is written at all, and
                // Deserialize then leaves the list cleared.
                if (abilityTriggers != null)
                {
                    foreach (var abilityTrigger in abilityTriggers)
                    {
                        // Each trigger gets its own child folder named FN_TRIGGER, which is the
                        // only child name Deserialize accepts.
                        var triggerFolder = new StorageFolder(AiTriggerAbilityData.FN_TRIGGER);
                        abilityTrigger.Serialize(triggerFolder);
                        abilityTriggersFolder.AddItem(triggerFolder);
                    }

                    to.AddItem(abilityTriggersFolder);
                }
            }
        }
    }
}
