/*
 * Hero info panel whose Show and Hide only call the base panel.
 */
using UnityEngine;
using UISystem;

public class GUIHeroInfoSkinsPanelView : GUIHeroInfoPanelView
{
	public GUIHeroInfoSkinsPanelView()
	{
	}
	
	public override void Show (int priority)
	{
		base.Show(priority);
	}

	public override void Hide ()
	{
		base.Hide();
	}
}
