using System;
using System.Collections.Generic;
using System.Reflection;
using Client;
using Client.UI;
using Services.Statistic;
using TMPro;
using UISystem;
using UnityEngine;
using UnityEngine.EventSystems;
using UnityEngine.UI;
using Xunit;

namespace Tests
{
	/// <summary>
	/// Builds a window's view as its prefab would hold it: a GameObject with the view class, and a
	/// child object for each serialized field of a component or GameObject type, wired into the field
	/// and built the same way in turn. Arrays get one element unless a count is given by field name.
	/// </summary>
	static class UiViews
	{
		const BindingFlags DeclaredFields = BindingFlags.Instance | BindingFlags.Public | BindingFlags.NonPublic | BindingFlags.DeclaredOnly;

		class NoStatistic : IAssetStatistic
		{
			public void BeginBundleLoad(bool fromInet, string name, bool isWiFi)
			{
			}

			public void EndBundleLoad(bool status, bool fromInet, string name, bool isWiFi, ulong sizeInBytes, float progress)
			{
			}
		}

		/// <summary>
		/// A fresh engine with the root UI panel, its views built under it inactive as a scene holds
		/// them, and the resource system the controllers load their icons through.
		/// </summary>
		public static GameObject RootPanel(Action<Transform> buildViews)
		{
			EngineLoop.Reset();
			ResourceSystem.Initialize(null, new NoStatistic());
			GameObject root = new GameObject(UISystem.Constants.RootPanelName, typeof(RectTransform));
			root.SetActive(false);
			root.AddComponent<Canvas>();
			root.AddComponent<UIRootPanel>();
			buildViews(root.transform);
			root.SetActive(true);
			return root;
		}

		public static T Build<T>(Transform parent, string name, Dictionary<string, int> counts = null) where T : Component
		{
			return (T)Build(typeof(T), name, parent, counts ?? new Dictionary<string, int>(), new List<Type>());
		}

		static Component Build(Type type, string name, Transform parent, Dictionary<string, int> counts, List<Type> building)
		{
			GameObject go = new GameObject(name, typeof(RectTransform));
			go.transform.SetParent(parent, false);
			Component component = typeof(Transform).IsAssignableFrom(type) ? go.transform : go.AddComponent(type);
			building.Add(type);
			for (Type t = type; t != null && t != typeof(MonoBehaviour); t = t.BaseType)
			{
				foreach (FieldInfo field in t.GetFields(DeclaredFields))
				{
					Type element = field.FieldType.IsArray ? field.FieldType.GetElementType() : field.FieldType;
					if ((!field.IsPublic && field.GetCustomAttribute<SerializeField>() == null) || !Buildable(element) || building.Contains(element))
						continue;
					if (field.FieldType.IsArray)
					{
						int count;
						if (!counts.TryGetValue(field.Name, out count))
							count = 1;
						Array items = Array.CreateInstance(element, count);
						for (int i = 0; i < count; i++)
							items.SetValue(Child(element, field.Name + i, go.transform, counts, building), i);
						field.SetValue(component, items);
					}
					else
						field.SetValue(component, Child(element, field.Name, go.transform, counts, building));
				}
			}
			building.RemoveAt(building.Count - 1);
			return component;
		}

		static object Child(Type type, string name, Transform parent, Dictionary<string, int> counts, List<Type> building)
		{
			if (type != typeof(GameObject))
				return Build(type, name, parent, counts, building);
			GameObject go = new GameObject(name, typeof(RectTransform));
			go.transform.SetParent(parent, false);
			return go;
		}

		static bool Buildable(Type type)
		{
			return type == typeof(GameObject) || (typeof(Component).IsAssignableFrom(type) && !type.IsAbstract);
		}

		public static T Field<T>(object owner, string name)
		{
			for (Type t = owner.GetType(); t != null; t = t.BaseType)
			{
				FieldInfo field = t.GetField(name, DeclaredFields);
				if (field != null)
					return (T)field.GetValue(owner);
			}
			throw new ArgumentException(name);
		}

		/// <summary>A tap as the event system delivers it: only an active, interactable button calls its listeners.</summary>
		public static void Click(Component button)
		{
			button.GetComponent<Button>().OnPointerClick(new PointerEventData(null) { button = PointerEventData.InputButton.Left });
		}
	}

	public class UiTests
	{
		[Fact]
		public void ErrorAlertShowsItsTextAndItsButtonHidesItAndCallsBack()
		{
			GUIAlertView view = null;
			UiViews.RootPanel(root => view = UiViews.Build<GUIAlertView>(root, UISystem.Constants.WindowType.GUI_Alert.ToString()));
			Assert.False(view.gameObject.activeSelf);

			int calls = 0;
			GUIAlertController alert = GUIAlertController.CreateErrorAlert("Connection lost", "Try again later", "Retry", () => calls++);
			WindowsPool.Instance.ShowWindow(alert, UISystem.Constants.WindowsPriority.Blocker);
			EngineLoop.Step(0.02f);

			Assert.True(view.gameObject.activeSelf);
			Assert.Contains(alert, WindowsPool.Instance.GetAllActiveWindows());
			Assert.Equal("<color=#ffa5ac>Connection lost</color>:Try again later", alert.ToString());
			Assert.Equal("Retry", UiViews.Field<TextMeshProUGUI>(view, "_lblCancelButton").text);

			UiViews.Click(UiViews.Field<UIButtonView>(view, "_btnCancel"));
			Assert.Equal(1, calls);
			Assert.False(view.gameObject.activeSelf);
			Assert.DoesNotContain(alert, WindowsPool.Instance.GetAllActiveWindows());

			UiViews.Click(UiViews.Field<UIButtonView>(view, "_btnCancel"));
			Assert.Equal(1, calls);
		}
	}
}
