using System;
using System.Collections.Generic;
using System.Linq;
using Client;
using Client.CoreLoop;
using Client.UI;
using TMPro;
using UISystem;
using UnityEngine;
using Xunit;

namespace Tests
{
	/// <summary>
	/// The start as the core loop runs it against the server stand-in: loading, authorization and the
	/// meta connection, each job through the screens the game shows.
	/// </summary>
	public class StartTests
	{
		/// <summary>
		/// The loading screen the Loading state shows follows the bundles' load: no bar before any
		/// bundle loads, then the bar and its percent grow with the loaded bytes up to the whole
		/// before Authorization.
		/// </summary>
		[Fact]
		public void LoadingScreenShowsTheBundlesProgress()
		{
			GUILoadingScreenViewer screen = null;
			using (var run = new CoreLoopRun())
			{
				run.StepUntil(() => (screen = UnityEngine.Object.FindObjectOfType<GUILoadingScreenViewer>()) != null && screen.gameObject.activeInHierarchy);
				Assert.False(screen.PrBarLoading.gameObject.activeSelf);
				var bar = UiViews.Field<UnityEngine.UI.Image>(screen.PrBarLoading, "_img");
				var shown = new List<float>();
				run.StepUntil(() =>
				{
					if (screen.PrBarLoading.gameObject.activeSelf)
					{
						Assert.Equal((int)(bar.fillAmount * 100f) + "%", screen.LblProgress.text);
						shown.Add(bar.fillAmount);
					}
					return run.Machine.CurrentStateType.Equals(CoreLoopState.Authorization);
				});
				Assert.Contains(shown, x => x > 0 && x < 1);
				Assert.Equal(shown.OrderBy(x => x), shown);
				Assert.Equal(1f, shown.Last());
			}
		}
	}
}
