/*
 * Tests that the client's plugin code works under xunit, without a running editor: localization
 * lookups, and UI components driven forward by EngineLoop steps. The badge test sets a private
 * image field by reflection before activating its object, then steps the loop and checks the
 * scale. The joystick tests start with UiViews.Engine, add the joystick through PrefabPlaceholder,
 * call Init with cameras, then feed it pointer events and step the loop.
 */
using System.Reflection;
using I2.Loc;
using UISystem;
using UnityEngine;
using UnityEngine.EventSystems;
using UnityEngine.UI;
using Xunit;

namespace Tests
{
	public class PluginTests
	{
		[Fact]
		public void ScriptLocalizationReadsTermsFromTheTermsFile()
		{
			// The expected strings are the values the terms file holds for these keys.
			Assert.Equal("OK", ScriptLocalization.common.ok_button_text);
			// The level_format term has a placeholder that string.Format fills with 7.
			Assert.Equal("Level 7", string.Format(ScriptLocalization.Get("battle/scoreboard/level_format"), 7));
		}

		[Fact]
		public void SupportButtonBadgePopsInToFullScaleOverLoopFrames()
		{
			EngineLoop.Reset();
			GameObject go = new GameObject("support");
			// The object stays inactive until mNewMessages is set, so the view's activation code
			// already sees the badge. After activation the badge's scale is expected to be zero.
			go.SetActive(false);
			UISupportButtonView view = go.AddComponent<UISupportButtonView>();
			GameObject badge = new GameObject("badge", typeof(RectTransform));
			badge.transform.SetParent(go.transform);
			Image image = badge.AddComponent<Image>();
			// mNewMessages is private, so it can only be set through reflection.
			typeof(UISupportButtonView).GetField("mNewMessages", BindingFlags.Instance | BindingFlags.NonPublic).SetValue(view, image);
			go.SetActive(true);
			Assert.Equal(Vector3.zero, image.rectTransform.localScale);

			// After 0.1 s the pop-in is still under way. Fifty more steps of 0.02 s add 1 s, by
			// which point the scale must be exactly one.
			view.OnNewMessagesRecieved(1);
			EngineLoop.Step(0.1f);
			Assert.NotEqual(Vector3.one, image.rectTransform.localScale);
			for (int i = 0; i < 50; i++)
				EngineLoop.Step(0.02f);
			Assert.Equal(Vector3.one, image.rectTransform.localScale);
			Assert.True(image.enabled);
		}

		/// <summary>
		/// A press on the tap joystick shows its touch ripple: the ripple's scale tween runs over
		/// the player loop's frames to its end value, and its OnComplete returns the ripple to the
		/// scene's pool.
		/// </summary>
		[Fact]
		public void JoystickTouchRippleTweensToItsEndAndItsOnCompleteDespawnsIt()
		{
			UiViews.Engine();
			GameObject go = new GameObject("Joystick", typeof(RectTransform));
			var joystick = (Control.JoystickWithTap)Client.PrefabPlaceholder.Add(go, typeof(Control.JoystickWithTap));
			// The panel is null here; only the two cameras are given.
			joystick.Init(null, new GameObject("Main Camera").AddComponent<Camera>(), new GameObject("UICamera").AddComponent<Camera>());

			joystick.OnPointerDown(new PointerEventData(null) { pointerId = 0, position = new Vector2(100f, 100f) });
			// The ripple is the pooled child, marked by BelongsToPool, that the press spawned.
			Image ripple = go.GetComponentInChildren<Client.BelongsToPool>().GetComponent<Image>();
			EngineLoop.Step(0.1f);
			// 0.1 s in, the scale lies between its start and its end value of 2.
			Assert.InRange(ripple.transform.localScale.x, 0.1f, 1.99f);
			Assert.True(ripple.gameObject.activeSelf);
			// Fifteen steps of 0.02 s add 0.3 s, giving 0.4 s in all.
			for (int i = 0; i < 15; i++)
				EngineLoop.Step(0.02f);

			Assert.Equal(new Vector3(2f, 2f, 2f), ripple.transform.localScale);
			// An inactive ripple counted once as free in the pool shows that OnComplete returned
			// it.
			Assert.False(ripple.gameObject.activeSelf);
			Assert.Equal(1, Client.GameObjectsPool.InstanceForScene(go.scene).FreeObjectsCount(Client.Constants.TouchIndicatorPrefabPath));
		}

		/// <summary>
		/// The tap joystick's attack button, disabled, takes a press and its release as nothing: no
		/// attack is started that the release leaves going.
		/// </summary>
		[Fact]
		public void ADisabledAttackButtonsPressAndReleaseLeaveNoAttackGoing()
		{
			UiViews.Engine();
			// The text names the panel object, its component, and the type of its _attackButton
			// field.
			var panel = PlainPrefab.Read("Buttons\nControl.JoystickButtonsPanel\n_attackButton : Control.AttackButton", false).GetComponent<Control.JoystickButtonsPanel>();
			var joystick = (Control.JoystickWithTap)Client.PrefabPlaceholder.Add(new GameObject("Joystick", typeof(RectTransform)), typeof(Control.JoystickWithTap));
			Camera camera = new GameObject("Main Camera").AddComponent<Camera>(), uiCamera = new GameObject("UICamera").AddComponent<Camera>();
			// Order: the panel gets its cameras and the joystick as handler, then the joystick
			// gets the panel.
			panel.Init(camera, uiCamera);
			panel.SetHandler(joystick);
			joystick.Init(panel, camera, uiCamera);
			var states = new System.Collections.Generic.List<Client.Battle.DefaultAttackButtonEventArgs.AttackButtonState>();
			joystick.AttackEvent += e => states.Add(e.State);

			joystick.DisableAbilityButton(Client.Battle.JoystickButtonType.ATTACK, "Silenced");
			// _attackButton is not public, so UiViews.Field reads it.
			var attack = UiViews.Field<Control.JoystickButton>(panel, "_attackButton");
			attack.OnPointerDown(new PointerEventData(null));
			attack.OnPointerUp(new PointerEventData(null));
			// One step lets anything deferred from the press and release run.
			EngineLoop.Step(0.02f);

			// Every Start event must be matched by a Cancel; zero of each also passes.
			Assert.Equal(states.FindAll(s => s == Client.Battle.DefaultAttackButtonEventArgs.AttackButtonState.Start).Count,
				states.FindAll(s => s == Client.Battle.DefaultAttackButtonEventArgs.AttackButtonState.Cancel).Count);
		}
	}
}
