/*
 * Content panel whose Show and Hide only forward to the base view.
 */
using UnityEngine;
using UISystem;
using Client.UI;

public class GUIHeroInfoEquipmentPanelView : GUIHeroInfoPanelView
{
  public GUIHeroInfoEquipmentPanelView()
  {
  }

  public override void Show(int priority)
  {
    base.Show(priority);
  }

  public override void Hide()
  {
    base.Hide();
  }
}
