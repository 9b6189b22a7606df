/*
 * Resizes the bottom of a content panel for zero, one or two buttons. With a slot, the main
 * panel's bottom edge moves up by 66 units and the full-width borders are swapped for borders that
 * frame a button slot. The slot width and left border width come in pairs that each add up to
 * 1020.1 (400 + 620.1 and 711.1 + 309), so the overall width stays the same. ExecuteInEditMode
 * makes the component run in the editor as well.
 */
using UnityEngine;
using UISystem;
using Client.UI;

[ExecuteInEditMode]
public class GUIHeroInfoContentPanel : View
{
  const float mainPanelWithButtonSlotHeight = 66f;

  const float oneButtonSlotWidth = 400f;
  const float oneButtonSlotLeftBorderWidth = 620.1f;

  const float twoButtonsSlotWidth = 711.1f;
  const float twoButtonsSlotLeftBorderWidth = 309f;

  [SerializeField]
  RectTransform _objMainPanel;

  [Header("Fullsize borders")]
  [SerializeField]
  GameObject _objBottomBorders;

  [Header("Borders with slot")]
  [SerializeField]
  GameObject _objBottomBordersWithSlot;
  [SerializeField]
  RectTransform _rtBottomLeftBorder;
  [SerializeField]
  RectTransform _rtBottomButtonSlot;

  public GUIHeroInfoContentPanel() { }

  public void ChangeButtonSlotCount(int count)
  {
    switch (count)
    {
      // Only 1 and 2 choose a slot. Any other count, including 0 or a negative number, hides it.
      case 1:
        ShowOneButtonSlot();
        break;
      case 2:
        ShowTwoButtonsSlot();
        break;
      default:
        HideButtonsSlot();
        break;
    }
  }

  public void ShowOneButtonSlot()
  {
    // sizeDelta is a Vector2 struct, so the value is copied, changed and assigned back.
    Vector2 buttonSlotSize = _rtBottomButtonSlot.sizeDelta;
    buttonSlotSize.x = oneButtonSlotWidth;
    _rtBottomButtonSlot.sizeDelta = buttonSlotSize;

    Vector2 leftBorderSize = _rtBottomLeftBorder.sizeDelta;
    leftBorderSize.x = oneButtonSlotLeftBorderWidth;
    _rtBottomLeftBorder.sizeDelta = leftBorderSize;

    Vector2 mainPanelOffset = _objMainPanel.offsetMin;
    // Raises the main panel's bottom edge 66 units above its anchor to make room for the slot.
    mainPanelOffset.y = mainPanelWithButtonSlotHeight;
    _objMainPanel.offsetMin = mainPanelOffset;

    _objBottomBorders.SetActive(false);
    _objBottomBordersWithSlot.SetActive(true);
  }

  public void ShowTwoButtonsSlot()
  {
    Vector2 buttonSlotSize = _rtBottomButtonSlot.sizeDelta;
    buttonSlotSize.x = twoButtonsSlotWidth;
    _rtBottomButtonSlot.sizeDelta = buttonSlotSize;

    Vector2 leftBorderSize = _rtBottomLeftBorder.sizeDelta;
    leftBorderSize.x = twoButtonsSlotLeftBorderWidth;
    _rtBottomLeftBorder.sizeDelta = leftBorderSize;

    Vector2 mainPanelOffset = _objMainPanel.offsetMin;
    mainPanelOffset.y = mainPanelWithButtonSlotHeight;
    _objMainPanel.offsetMin = mainPanelOffset;

    _objBottomBorders.SetActive(false);
    _objBottomBordersWithSlot.SetActive(true);
  }

  public void HideButtonsSlot()
  {
    Vector2 mainPanelOffset = _objMainPanel.offsetMin;
    // Puts the bottom edge back on its anchor. The slot and border widths are left as they were.
    mainPanelOffset.y = 0;
    _objMainPanel.offsetMin = mainPanelOffset;

    _objBottomBorders.SetActive(true);
    _objBottomBordersWithSlot.SetActive(false);
  }
}
