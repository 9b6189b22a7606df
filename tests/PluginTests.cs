using System.Reflection;
using I2.Loc;
using UISystem;
using UnityEngine;
using UnityEngine.UI;
using Xunit;

namespace Tests
{
	public class PluginTests
	{
		[Fact]
		public void ScriptLocalizationReadsTermsFromTheTermsFile()
		{
			Assert.Equal("OK", ScriptLocalization.common.ok_button_text);
			Assert.Equal("Level 7", string.Format(ScriptLocalization.Get("battle/scoreboard/level_format"), 7));
		}

		[Fact]
		public void SupportButtonBadgePopsInToFullScaleOverLoopFrames()
		{
			EngineLoop.Reset();
			GameObject go = new GameObject("support");
			go.SetActive(false);
			UISupportButtonView view = go.AddComponent<UISupportButtonView>();
			GameObject badge = new GameObject("badge", typeof(RectTransform));
			badge.transform.SetParent(go.transform);
			Image image = badge.AddComponent<Image>();
			typeof(UISupportButtonView).GetField("mNewMessages", BindingFlags.Instance | BindingFlags.NonPublic).SetValue(view, image);
			go.SetActive(true);
			Assert.Equal(Vector3.zero, image.rectTransform.localScale);

			view.OnNewMessagesRecieved(1);
			EngineLoop.Step(0.1f);
			Assert.NotEqual(Vector3.one, image.rectTransform.localScale);
			for (int i = 0; i < 50; i++)
				EngineLoop.Step(0.02f);
			Assert.Equal(Vector3.one, image.rectTransform.localScale);
			Assert.True(image.enabled);
		}
	}
}
