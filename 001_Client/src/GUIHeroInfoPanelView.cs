/*
 * Base class for the hero info content panels. All four virtual hooks are empty, so subclasses
 * override only the ones they need.
 */
using UnityEngine;
using Client.UI;
using UISystem;

public class GUIHeroInfoPanelView : UISystem.View
{
  public GUIHeroInfoPanelView()
  {
  }

  public virtual void SetPanelDelegate(IHeroInfoPanelDelegate del)
  {
  }

  public virtual void UpdateHeroData(HeroPanelData heroData)
  {
  }

  public virtual void OnInfoPanelHide()
  {
  }

  public virtual void Reset()
  {
  }
}
