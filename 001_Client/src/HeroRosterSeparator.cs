/*
 * Scroll cell that draws a text label between two side lines and a highlight, colors them by owned
 * state, and sizes them at the end of the frame after the object is enabled.
 */
using UnityEngine;
using UnityEngine.UI;
using TMPro;
using System.Collections;
using UISystem;

public class HeroRosterSeparator : UIScrollViewCell
{
	private const float separatorHighlightScaleFactor = 2.3f;

	[SerializeField] private RectTransform _objContent;

	[SerializeField] private TextMeshProUGUI _lblSeparator;

	[SerializeField] private Image _imgSeparatorHighlight;
	[SerializeField] private Image _imgTopSeparator;
	[SerializeField] private Image _imgBottomSeparator;

	[SerializeField] private Color _clrOwnedSeparator;
	[SerializeField] private Color _clrNotOwnedSeparator;

	private void OnEnable()
	{
		StartCoroutine(UpdateBorders());
	}

	public void SetupSeparator(string label, bool isOwned)
	{
		_lblSeparator.text = label;

		// Only the owned state tints the highlight; the not-owned branch leaves its color as it
		// was.
		if(isOwned)
		{
			_imgTopSeparator.color = _clrOwnedSeparator;
			_imgBottomSeparator.color = _clrOwnedSeparator;
			_lblSeparator.color = _clrOwnedSeparator;
			_imgSeparatorHighlight.color = _clrOwnedSeparator;
		}
		else
		{
			_imgTopSeparator.color = _clrNotOwnedSeparator;
			_imgBottomSeparator.color = _clrNotOwnedSeparator;
			_lblSeparator.color = _clrNotOwnedSeparator;
		}
	}

	private IEnumerator UpdateBorders()
	{
		yield return new WaitForEndOfFrame();

		Bounds lblBounds = _lblSeparator.bounds;
		// Each side line gets half of the content width left after the label and a fixed 40;
		// example: content 600 and label 120 give (600 - 120 - 40) / 2 = 220.
		float separatorPrefSize = (_objContent.sizeDelta.x - lblBounds.size.x - 40) / 2;

		Vector2 size = _imgTopSeparator.rectTransform.sizeDelta;
		size.x = separatorPrefSize;
		_imgTopSeparator.rectTransform.sizeDelta = size;

		size = _imgBottomSeparator.rectTransform.sizeDelta;
		size.x = separatorPrefSize;
		_imgBottomSeparator.rectTransform.sizeDelta = size;

		size = _imgSeparatorHighlight.rectTransform.sizeDelta;
		// With a label 120 wide the highlight becomes 276.
		size.x = lblBounds.size.x * separatorHighlightScaleFactor;
		_imgSeparatorHighlight.rectTransform.sizeDelta = size;
	}
}
