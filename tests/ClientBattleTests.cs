using System;
using System.Collections.Generic;
using System.Reflection;
using Client;
using Client.Battle;
using Client.Control;
using Client.Control.Gesture;
using Client.Visual;
using Network.Client;
using Services.Statistic;
using Shared;
using Shared.Battle;
using Shared.Meta;
using UnityEngine;
using UnityEngine.EventSystems;
using UnityEngine.UI;
using Xunit;
using static Shared.Battle.Common;

namespace Tests
{
	public class ClientBattleTests
	{
		class NoStatistic : IBattleStatistic
		{
			public void BeginBattle(PlayerData player, BattleType type, long battleId, int teamId, Descriptions AllDescriptions, SummonersPowerDescriptions summonersPower, INetworkStatDataProvider statData) { }
			public void EndSyncBattle(PlayerData player, long playerId, BattleResult result, BattleType type, Descriptions AllDescriptions, SummonersPowerDescriptions summonersPower) { }
			public void EndAsyncBattle(PlayerData player, long playerId, BattleResult result, BattleType type, Descriptions AllDescriptions, SummonersPowerDescriptions summonersPower) { }
			public void SendQualityStatistic(IDashboard dashboard, long battleId, BattleType type) { }
		}

		const float Frame = 0.02f;

		/// <summary>An asset as the editor saves one: its serialized arrays empty, not missing.</summary>
		static object Asset(Type type)
		{
			object asset = Activator.CreateInstance(type, true);
			foreach (FieldInfo field in type.GetFields(BindingFlags.Instance | BindingFlags.Public))
				if (field.FieldType.IsArray)
					field.SetValue(asset, Array.CreateInstance(field.FieldType.GetElementType(), 0));
			return asset;
		}

		/// <summary>
		/// The battle UI scene as it holds the windows the battle HUD opens, each under the root panel
		/// by its window type, and the UI camera.
		/// </summary>
		static void BattleUiViews(Transform root)
		{
			var joystick = UiViews.Build<JoystickView>(root, "Joystick", new Dictionary<string, int> { { "_abilityButtons", 5 }, { "_abilityCooldownLabels", 4 } });
			foreach (TapJoystick tapJoystick in joystick.GetComponentsInChildren<TapJoystick>(true))
				UiViews.Field<Image>(tapJoystick, "_imgBack").rectTransform.sizeDelta = new Vector2(200f, 200f);
			UiViews.Build<UISystem.UIButtonView>(root, "DebugButton");
			UiViews.Build<UISystem.UIButtonView>(root, "SettingsButton");
			UiViews.Build<GUIDeathWidgetView>(root, "DeathWidget");
			UiViews.Build<GUIIngameSettingsScreenView>(root, "GUI_4_2_ingamesettings_screen");
			UiViews.Build<GUICameraPresetView>(root, "CameraPresetWidget");
			UiViews.Build<SelectUnitView>(root, "SelectUnitWidget");
			UiViews.Build<MessageWidgetView>(root, "MessageWidget");
			UiViews.Build<GUISelectJoystickView>(root, "SelectJoystickWidget");
			var quality = UiViews.Build<GUIChangeNetworkQualityView>(root, "NetworkQualityWidget");
			quality.LayoutGroup = new GameObject("LayoutGroup").AddComponent<VerticalLayoutGroup>();
			quality.LayoutGroup.transform.SetParent(quality.transform, false);
			UiViews.Build<PerformanceWidgetView>(root, "PerformanceWidget");
			UiViews.Build<GUIWifiView>(root, "WifiSignal");
			UiViews.Build<UISystem.View>(root, "UnitsUIWindow");
			// The scriptable objects the prefabs refer to (the joysticks' configs) are assets of their own.
			foreach (MonoBehaviour behaviour in root.GetComponentsInChildren<MonoBehaviour>(true))
				for (Type t = behaviour.GetType(); t != null && t != typeof(MonoBehaviour); t = t.BaseType)
					foreach (FieldInfo field in t.GetFields(BindingFlags.Instance | BindingFlags.Public | BindingFlags.NonPublic | BindingFlags.DeclaredOnly))
						if (typeof(ScriptableObject).IsAssignableFrom(field.FieldType) && field.GetValue(behaviour) == null)
							field.SetValue(behaviour, Asset(field.FieldType));
			new GameObject("UICamera").AddComponent<Camera>();
		}

		static void StepUntil(Func<bool> done, float seconds = 20f)
		{
			for (float t = 0f; !done(); t += 0.05f)
			{
				Assert.True(t < seconds, "timed out");
				EngineLoop.Step(0.05f);
			}
		}

		/// <summary>One frame as the core loop gives it to the battle: logic ticks at the fixed step, then the view.</summary>
		static void Step(BattleStateMachine battle, int frames)
		{
			for (int i = 0; i < frames; i++)
			{
				battle.FixedUpdate(Frame);
				battle.Update(Frame);
				EngineLoop.Step(Frame);
			}
		}

		/// <summary>
		/// The game as InitState leaves it (resources of the start ball, the battle's protocol models)
		/// and a battle state machine made as BattleLoadingState makes it for a local battle, run
		/// until the battle has started.
		/// </summary>
		static BattleStateMachine StartLocalBattle(BattleType type, string sceneName)
		{
			UiViews.RootPanel(BattleUiViews);
			StepUntil(() => ResourceSystem.Instance.IsReady);
			bool loaded = false;
			ResourceSystem.Instance.LoadBundleBall("START", () => loaded = true);
			StepUntil(() => loaded);
			ResourceSystem.ReloadBlobs();
			Shared.Battle.Common.RegistrateProtoModels();
			Untrusted.ExtendProtoModels();

			var battle = new BattleStateMachine(ResourceSystem.LoadMissionData(), new NoStatistic());
			bool started = false;
			battle.OnReadyToLoadBattle = () => battle.LoadBattle();
			battle.OnStartBattle = () => started = true;
			battle.LoadBattleAsync(IDLong<IClient>.DeserializeFrom(7), type, sceneName, null, 0);
			for (int i = 0; i < 500 && !started; i++)
				Step(battle, 1);
			Assert.True(started, "battle state " + battle.CurrentStateType);
			return battle;
		}

		static Viewer ViewerOf(BattleStateMachine battle)
		{
			return (Viewer)typeof(BattleStateMachine).GetField("viewer", BindingFlags.Instance | BindingFlags.NonPublic).GetValue(battle);
		}

		[Fact]
		public void AsyncPvpBattleStartsAndTicksThroughTheBattleStateMachine()
		{
			var battle = StartLocalBattle(BattleType.SINGLE_PVP, "BattleScene_3x3");
			var clock = System.Diagnostics.Stopwatch.StartNew();
			Step(battle, 100);

			Assert.Equal(BattleStateType.Battle, battle.CurrentStateType);
			Assert.True(UnityEngine.Object.FindObjectsOfType<Visual.UnitBehaviour>().Length >= 6);
			// The untrusted logic adds each visual tick's length (wall-clock time) to the dashboard
			// the view gave it.
			Assert.InRange(ViewerOf(battle).GetDashboard().GetIntParam("Time"), 1, (int)clock.ElapsedMilliseconds + 100);
		}

		/// <summary>
		/// A drag on the move joystick, as the event system hands it to the gesture controller the
		/// joystick's gestures sit on, turns into move commands the battle logic carries out: the
		/// player's hero walks.
		/// </summary>
		[Fact]
		public void JoystickDragMovesTheControlledHero()
		{
			var battle = StartLocalBattle(BattleType.SINGLE_PVP, "BattleScene_3x3");
			Step(battle, 25);
			// The hero the HUD's input handler (the logic's human input strategy) steers.
			IUnit hero = UiViews.Field<IUnit>(UiViews.Field<IUserInputHandler>(((IBlueprintViewer)ViewerOf(battle)).HUD, "_userInputHandler"), "mControlledUnit");
			Geom2d.Vector start = hero.Position;

			var panel = UnityEngine.Object.FindObjectOfType<JoystickView>().ControlPanel;
			IPointerDownHandler gestures = UiViews.Field<GestureController>(UiViews.Field<TapJoystick>(panel, "_moveControl"), "_gController");
			gestures.OnPointerDown(new PointerEventData(null) { pointerId = 1, position = new Vector2(300f, 300f) });
			for (int i = 1; i <= 50; i++)
			{
				((IDragHandler)gestures).OnDrag(new PointerEventData(null) { pointerId = 1, position = new Vector2(300f + 10f * i, 300f) });
				Step(battle, 1);
			}
			((IPointerUpHandler)gestures).OnPointerUp(new PointerEventData(null) { pointerId = 1, position = new Vector2(800f, 300f) });
			Step(battle, 5);

			Assert.True(Geom2d.Vector.Distance(start, hero.Position) > 2f, "the hero stayed at " + start);
		}
	}
}
