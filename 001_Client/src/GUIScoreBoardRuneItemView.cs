/*
 * Single rune slot. Setup loads the icon sprite from a resource path and tints it, and ignores
 * null or empty paths.
 */
using UnityEngine;
using UnityEngine.UI;
using UISystem;
using Client;

public class GUIScoreBoardRuneItemView : View
{
	[SerializeField]
	private Image icon;

	public void Setup(string iconPath, Color iconColor)
	{
        if (!string.IsNullOrEmpty(iconPath))
        {
            icon.sprite = ResourceSystem.Instance.LoadAsset<Sprite>(iconPath);
            icon.color = iconColor;
        }
	}
}
