/*
 * Shows a daily event popup from event data and a preloaded texture. When the window is about to
 * show, the controller passes the image and URL to the view and hooks the view's close and more
 * actions, and before hiding it unhooks them. A more click first reports the event's statistic tag
 * through OnBeforeOpenUrl, then opens the URL with Application.OpenURL.
 */
using UnityEngine;

using System;

using UISystem;

namespace Client.UI
{
    public class DailyEventController : BaseWindowController
    {
        public Action OnClose;
		public Action<string> OnBeforeOpenUrl;

        private DailyEvent.DailyEventData data;
        private Texture image;

		public string Tag
		{
			get { return data.StatisticTag; }
		}

		public DailyEventController(DailyEvent.DailyEventData data, Texture image) : base(null, UISystem.Constants.WindowType.DailyEvent)
		{
			this.data = data;
			this.image = image;
		}

		public override string GetPathToView()
		{
			return "Assets/_DATA/GUI/windows/DailyEvents/DailyEvent.prefab"; 
		}
		
		public override void OnWindowWillShow()
        {
			DailyEventView view = View as DailyEventView; 
			if(view != null)
			{ 
				view.OnClose = onClose; 
				view.OnMore = onMore; 
				view.SetImage(image); 
				view.SetURL(data.URL); 
			}
        }

		public override void OnWindowWillHide()
        {
			DailyEventView view = View as DailyEventView; 
			if(view != null)
			{ 
				view.OnClose = null; 
				view.OnMore = null; 
			}
        }
		
		private void onMore(string url)
		{
			if(OnBeforeOpenUrl!=null)
				OnBeforeOpenUrl(Tag);
			Application.OpenURL(url);
		}
		
		private void onClose()
		{
			if(OnClose!=null)
				OnClose();
		}
	}
}
