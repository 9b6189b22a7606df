/*
 * Victory variant of the after-battle view that builds quest result rows. Each AddQuestResult call
 * spawns a pooled quest item for this scene, fills it, and appends it under the vertical layout,
 * so rows stack in call order.
 */
using System;
using Client;
using UnityEngine;
using static Shared.Battle.Trusted.PVEBattleScriptEvents;
using UnityEngine.UI;

public class GUIVictoryPVEView : GUIAfterBattlePVEView
{
    const string PATH_TO_QUEST_ITEM = "Assets/_DATA/GUI/windows/4_5_victory_screen/QuestItem.prefab";

    [SerializeField]
    VerticalLayoutGroup _contentLayout;

    public new Action ContinueClicked = () => { };

    public void AddQuestResult(string text, int stars, bool success)
    {
        var item = GameObjectsPool.InstanceForScene(gameObject.scene).SpawnAndReturnComponent<VictoryScreenQuestItem>(PATH_TO_QUEST_ITEM, false);
        item.Setup(text, stars, success);
        item.transform.SetParent(_contentLayout.transform);
        // SetParent keeps the world transform by default, so the local scale is reset afterwards.
        item.transform.localScale = Vector2.one;
    }
}
