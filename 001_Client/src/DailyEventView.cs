/*
 * Shows the daily event image with close and more buttons, the more button shown only when a URL
 * is set. Show adds the button listeners and Hide removes them; clicks go to the OnClose and
 * OnMore actions, the latter receiving the stored URL.
 */
using UnityEngine;
using UnityEngine.UI;
using System;
using UISystem;

public class DailyEventView : View
{
	[SerializeField] private RawImage Image;
	[SerializeField] private Button CloseButton;
	[SerializeField] private Button MoreButton;

	public Action OnClose;
	public Action<string> OnMore;

	private string moreURL;

	public void SetImage(Texture image)
	{
		Image.texture = image;
	}
	
	public void SetURL(string url)
	{
		moreURL = url;
		MoreButton.gameObject.SetActive(!string.IsNullOrEmpty(moreURL));
	}

	public override void Show(int priority)
	{
		base.Show (priority);

		CloseButton.onClick.AddListener(onClose);
		MoreButton.onClick.AddListener(onMore);
	}
	
	public override void Hide() 
	{
		base.Hide();
		CloseButton.onClick.RemoveAllListeners();
		MoreButton.onClick.RemoveAllListeners();
	}

	private void onClose()
	{
		if(OnClose!=null)
			OnClose();
	}
	
	private void onMore()
	{
		if(OnMore!=null)
			OnMore(moreURL);
	}
}
