/*
 * Fills one quest result row on the victory screen. Setup writes the text and colors the text and
 * every background image with the success or fail colors. It then spawns one pooled star per point
 * of stars under the horizontal layout, each lit when the quest succeeded.
 */
using Client;
using TMPro;
using UISystem;
using UnityEngine;
using UnityEngine.UI;

public class VictoryScreenQuestItem : View
{
    const string PATH_TO_STAR_PREFAB = "Assets/_DATA/GUI/windows/4_5_victory_screen/StarItem.prefab";

    [SerializeField]
    private Color _failSlotColor;

    [SerializeField]
    private Color _successSlotColor;

    [SerializeField]
    private Color _failTextColor;

    [SerializeField]
    private Color _successTextColor;

    [SerializeField]
    private TextMeshProUGUI _questText;

    [SerializeField]
    private Image[] _backGroundImages;

    [SerializeField]
    private HorizontalLayoutGroup _starsLayoutGroup;

    public void Setup(string text, int stars, bool success)
    {
        _questText.text = text;

        if(success)
        {
            _questText.color = _successTextColor;

            for (int i = 0; i < _backGroundImages.Length; i++)
            {
                _backGroundImages[i].color = _successSlotColor;
            }
        }
        else
        {
            _questText.color = _failTextColor;

            for (int i = 0; i < _backGroundImages.Length; i++)
            {
                _backGroundImages[i].color = _failSlotColor;
            }
        }


        // A stars value of 0 or less creates no stars; 3 creates three, all in the same lit or
        // unlit state.
        for (int i = 0; i < stars; i++)
        {
            CreateStar(success);
        }
    }

    void CreateStar(bool success)
    {
        var star = GameObjectsPool.InstanceForScene(gameObject.scene).SpawnAndReturnComponent<VictoryScreenStarItem>(PATH_TO_STAR_PREFAB, false);
        // The scale is reset after parenting because SetParent keeps the world transform by
        // default.
        star.transform.SetParent(_starsLayoutGroup.transform);
        star.transform.localScale = Vector2.one;
        star.SetStarActive(success);
    }
}
