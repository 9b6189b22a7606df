// Stand-in for the Unity player's touch screen, keyboard and display (the host's part): it reads standard
// input, one command a line, and takes each between two frames: taps and drags are handed to the handler
// interfaces under them as the event system hands a touch on (pointer down, drags, up, click), or press a button the
// immediate-mode GUI drew (OnGUI's GUI.Button) by its label, typed text goes into an input field and is submitted,
// and the windows under the root UI panels (and other canvases over the screen; with none, the scene's objects) and
// the texts in the world are printed as text.
using System;
using System.Collections;
using System.Collections.Concurrent;
using System.Collections.Generic;
using System.Globalization;
using System.IO;
using System.Linq;
using System.Threading;
using TMPro;
using UnityEngine;
using UnityEngine.EventSystems;
using UnityEngine.UI;

namespace UnityPlayer
{
	public class Commands
	{
		// The event system's default pixelDragThreshold.
		const float DragThreshold = 10f;

		readonly ConcurrentQueue<string> m_Lines = new ConcurrentQueue<string>();
		IEnumerator m_Touch;
		float m_WaitUntil;
		// The active objects at the top of the hierarchy, as the command taken found them.
		List<Transform> m_Roots = new List<Transform>();

		/// <summary>Reads the lines on a background thread, so that the frames go on while it waits for one.</summary>
		public Commands(TextReader input)
		{
			Thread reader = new Thread(() =>
			{
				string line;
				while ((line = input.ReadLine()) != null)
					m_Lines.Enqueue(line);
			});
			reader.IsBackground = true;
			reader.Start();
		}

		/// <summary>Between two frames: the touch under way goes on, else the next command is taken once no wait holds it.</summary>
		public void Take()
		{
			if (m_Touch != null && m_Touch.MoveNext())
				return;
			m_Touch = null;
			string line;
			if (Time.unscaledTime < m_WaitUntil || !m_Lines.TryDequeue(out line))
				return;
			line = line.Trim();
			if (line.Length == 0 || line.StartsWith("#"))
				return;
			Console.Out.WriteLine("UnityPlayer> " + line);
			// As the engine does, an exception of a script is logged and the player goes on.
			try
			{
				Do(line);
			}
			catch (Exception e)
			{
				UnityEngine.Debug.LogException(e);
			}
		}

		void Do(string line)
		{
			string[] words = line.Split(new[] { ' ' }, 3);
			string[] move = words.Length == 3 ? words[2].Split(' ') : new string[0];
			float seconds, dx, dy;
			if (words[0] == "screen" && words.Length == 1)
				Screen();
			else if (words[0] == "wait" && words.Length == 2 && float.TryParse(words[1], NumberStyles.Float, CultureInfo.InvariantCulture, out seconds))
				m_WaitUntil = Time.unscaledTime + seconds;
			else if (words[0] == "tap" && words.Length > 1 && EngineLoop.PressGuiButton(line.Substring(4).Trim().Trim('"')))
				return;
			else if (words[0] == "tap" && words.Length == 2)
				Touch(words[1], Vector2.zero);
			else if (words[0] == "drag" && move.Length == 2 && float.TryParse(move[0], NumberStyles.Float, CultureInfo.InvariantCulture, out dx) && float.TryParse(move[1], NumberStyles.Float, CultureInfo.InvariantCulture, out dy))
				Touch(words[1], new Vector2(dx, dy));
			else if (words[0] == "type" && words.Length >= 2)
				Type(words[1], words.Length == 3 ? words[2] : "");
			else
				Console.Out.WriteLine("UnityPlayer: unknown command (tap PATH or LABEL, drag PATH DX DY, type PATH TEXT, wait SECONDS, screen): " + line);
		}

		void Touch(string path, Vector2 move)
		{
			GameObject target = Find(path);
			if (target == null)
				return;
			m_Touch = Finger(target, move);
			m_Touch.MoveNext();
		}

		/// <summary>
		/// A finger put on the object, moved by move screen pixels over a few frames and lifted, handed on as the
		/// event system does for a touch that stays over the object: enter, down, begin drag, drags, up, then
		/// the click (or the drop), end drag, exit.
		/// </summary>
		IEnumerator Finger(GameObject target, Vector2 move)
		{
			Canvas canvas = target.GetComponentsInParent<Canvas>().LastOrDefault();
			Camera camera = canvas != null && canvas.renderMode == RenderMode.ScreenSpaceOverlay ? null : canvas != null ? canvas.worldCamera : Camera.main;
			RectTransform rect = target.transform as RectTransform;
			Vector3 world = rect != null ? rect.TransformPoint(rect.rect.center) : target.transform.position;
			Vector2 at = camera != null ? (Vector2)camera.WorldToScreenPoint(world) : (Vector2)world;
			PointerEventData e = new PointerEventData(EventSystem.current)
			{
				button = PointerEventData.InputButton.Left,
				position = at,
				pressPosition = at,
				pressEventCamera = camera,
				enterEventCamera = camera,
				pointerEnter = target,
				clickCount = 1,
				clickTime = Time.unscaledTime
			};
			foreach (GameObject over in Above(target))
				Send<IPointerEnterHandler>(over, h => h.OnPointerEnter(e));
			e.pointerPress = Send<IPointerDownHandler>(HandlerOf<IPointerDownHandler>(target), h => h.OnPointerDown(e)) ?? HandlerOf<IPointerClickHandler>(target);
			e.pointerDrag = HandlerOf<IDragHandler>(target);
			if (e.pointerPress == null && e.pointerDrag == null)
				Console.Out.WriteLine("UnityPlayer: nothing at " + PathOf(target.transform) + " takes a touch");
			bool click = true;
			int steps = move == Vector2.zero ? 0 : Mathf.Max(5, Mathf.CeilToInt(move.magnitude / DragThreshold));
			for (int i = 1; i <= steps; i++)
			{
				yield return null;
				Vector2 next = at + move * i / steps;
				e.delta = next - e.position;
				e.position = next;
				if (e.pointerDrag == null)
					continue;
				if (!e.dragging && (e.position - e.pressPosition).magnitude >= DragThreshold)
				{
					Send<IBeginDragHandler>(e.pointerDrag, h => h.OnBeginDrag(e));
					e.dragging = true;
				}
				if (!e.dragging)
					continue;
				if (e.pointerPress != e.pointerDrag)
				{
					Send<IPointerUpHandler>(e.pointerPress, h => h.OnPointerUp(e));
					click = false;
					e.pointerPress = null;
				}
				Send<IDragHandler>(e.pointerDrag, h => h.OnDrag(e));
			}
			yield return null;
			e.delta = Vector2.zero;
			Send<IPointerUpHandler>(e.pointerPress, h => h.OnPointerUp(e));
			if (click && e.pointerPress != null && e.pointerPress == HandlerOf<IPointerClickHandler>(target))
				Send<IPointerClickHandler>(e.pointerPress, h => h.OnPointerClick(e));
			else if (e.dragging)
				Send<IDropHandler>(HandlerOf<IDropHandler>(target), h => h.OnDrop(e));
			if (e.dragging)
				Send<IEndDragHandler>(e.pointerDrag, h => h.OnEndDrag(e));
			e.dragging = false;
			e.pointerPress = e.pointerDrag = e.pointerEnter = null;
			foreach (GameObject over in Above(target))
				Send<IPointerExitHandler>(over, h => h.OnPointerExit(e));
		}

		/// <summary>The field is focused, TEXT keyed in (each character through its validation) and submitted.</summary>
		void Type(string path, string text)
		{
			GameObject target = Find(path);
			if (target == null)
				return;
			InputField field = target.GetComponent<InputField>();
			if (field == null || !field.IsActive() || !field.IsInteractable())
			{
				Console.Out.WriteLine("UnityPlayer: no input field at " + PathOf(target.transform) + " takes text");
				return;
			}
			field.ActivateInputField();
			// Focusing selects the field's text, so the first key replaces it.
			Keys(field, text);
			field.onEndEdit.Invoke(field.text);
		}

		/// <summary>Keys typed into a field as the keyboard gives them, each through the field's validation.</summary>
		public static void Keys(InputField field, string text)
		{
			string typed = "";
			foreach (char key in text)
			{
				char c = field.onValidateInput != null ? field.onValidateInput(typed, typed.Length, key) : key;
				if (c == '\0')
					continue;
				typed += c;
				field.text = typed;
				// The field's own handlers may have changed its text (a hyphen put in); the next key goes after it.
				typed = field.text;
			}
		}

		/// <summary>
		/// Prints each active window under the root UI panels: the texts its parts show, its buttons, toggles,
		/// input fields and sliders (marked when not interactable), and its other parts that take a touch (a list's cell, a stick).
		/// </summary>
		void Screen()
		{
			Transform[] all = UnityEngine.Object.FindObjectsOfType<Transform>();
			m_Roots = all.Where(t => t.parent == null).ToList();
			int windows = 0;
			List<Transform> panels = all.Where(t => t.name == UISystem.Constants.RootPanelName || t.GetComponent<UISystem.UIRootPanel>() != null).ToList();
			// Another canvas drawn over the screen (a debug overlay) shows as a window of its own, under its parent, while it draws anything.
			List<Transform> overlays = all.Where(t => t.parent != null && t.GetComponent<Canvas>() != null && t.GetComponent<Canvas>().renderMode == RenderMode.ScreenSpaceOverlay
				&& t.parent.GetComponentInParent<Canvas>() == null && !panels.Any(p => t.IsChildOf(p)) && t.GetComponentsInChildren<Graphic>().Any(g => g.isActiveAndEnabled)).ToList();
			foreach (Transform panel in panels.Concat(overlays.Select(t => t.parent).Distinct()))
				foreach (Transform window in panel)
				{
					if (!window.gameObject.activeInHierarchy || (!panels.Contains(panel) && !overlays.Contains(window)))
						continue;
					windows++;
					string prefix = PathOf(panel) + "/";
					Console.Out.WriteLine("window " + prefix + Name(window));
					foreach (Transform part in window.GetComponentsInChildren<Transform>())
					{
						string at = PathOf(part).Substring(prefix.Length);
						foreach (Graphic text in part.GetComponents<Graphic>().Where(g => g.isActiveAndEnabled))
						{
							string shown = text is Text ? ((Text)text).text : text is TMP_Text ? ((TMP_Text)text).text : null;
							if (!string.IsNullOrEmpty(shown))
								Console.Out.WriteLine("  text " + at + ": " + Quoted(shown));
						}
						Selectable control = part.GetComponents<Selectable>().FirstOrDefault(c => c.isActiveAndEnabled);
						string state = control != null && !control.IsInteractable() ? " (not interactable)" : "";
						if (control is Button)
							Console.Out.WriteLine("  button " + at + state);
						else if (control is Toggle)
							Console.Out.WriteLine("  toggle " + at + (((Toggle)control).isOn ? " on" : " off") + state);
						else if (control is Dropdown)
							Console.Out.WriteLine("  dropdown " + at + state);
						else if (control is InputField)
							Console.Out.WriteLine("  input " + at + ": " + Quoted(((InputField)control).text) + state);
						else if (control is Slider)
							Console.Out.WriteLine(string.Format(CultureInfo.InvariantCulture, "  slider {0} {1:0.###}{2}", at, ((Slider)control).value, state));
						else if (control == null && (Handlers<IPointerDownHandler>(part.gameObject).Any() || Handlers<IPointerClickHandler>(part.gameObject).Any() || Handlers<IDragHandler>(part.gameObject).Any()))
							Console.Out.WriteLine("  touch " + at);
					}
				}
			// The buttons the last frame's OnGUI drew, over everything else.
			IList<string> gui = EngineLoop.GuiButtons();
			foreach (string label in gui)
				Console.Out.WriteLine("gui " + Quoted(label));
			if (windows == 0 && gui.Count == 0)
				Console.Out.WriteLine("UnityPlayer: no window is open under a root UI panel");
			// With no window open (a dev scene), the world: the active scene and where its objects stand.
			if (windows == 0)
			{
				UnityEngine.SceneManagement.Scene scene = UnityEngine.SceneManagement.SceneManager.GetActiveScene();
				Console.Out.WriteLine(string.Format(CultureInfo.InvariantCulture, "scene {0}, loaded {1:F1} s ago", scene.path, Time.timeSinceLevelLoad));
				foreach (Transform root in m_Roots.Where(t => t.gameObject.activeInHierarchy && t.gameObject.scene == scene))
					Console.Out.WriteLine(string.Format(CultureInfo.InvariantCulture, "object {0} at ({1:F1}, {2:F1}, {3:F1}) turned ({4:F0}, {5:F0}, {6:F0})", Name(root),
						root.position.x, root.position.y, root.position.z, root.eulerAngles.x, root.eulerAngles.y, root.eulerAngles.z));
			}
			// The world is drawn as the main camera sees it (it follows the player's hero in a battle).
			Camera main = Camera.main;
			if (main != null)
				Console.Out.WriteLine(string.Format(CultureInfo.InvariantCulture, "camera {0} at ({1:F1}, {2:F1}, {3:F1})", PathOf(main.transform), main.transform.position.x, main.transform.position.y, main.transform.position.z));
			// The texts drawn in the world (a hit's number over a unit).
			foreach (TextMesh text in all.Select(t => t.GetComponent<TextMesh>()).Where(m => m != null && m.gameObject.activeInHierarchy && m.GetComponent<MeshRenderer>()?.enabled == true && m.text.Length > 0))
				Console.Out.WriteLine("  text " + PathOf(text.transform) + ": " + Quoted(text.text));
		}

		static string Quoted(string text)
		{
			return "\"" + text.Replace("\r", "").Replace("\n", "\\n") + "\"";
		}

		/// <summary>The first active object whose hierarchy path ends with path (whole names); a miss is reported.</summary>
		GameObject Find(string path)
		{
			Transform[] all = UnityEngine.Object.FindObjectsOfType<Transform>();
			m_Roots = all.Where(t => t.parent == null).ToList();
			foreach (Transform t in all)
			{
				string full = PathOf(t);
				if (full == path || full.EndsWith("/" + path))
					return t.gameObject;
			}
			Console.Out.WriteLine("UnityPlayer: no active object at " + path);
			return null;
		}

		/// <summary>The names from the root down, as Name gives them.</summary>
		string PathOf(Transform t)
		{
			return t.parent == null ? Name(t) : PathOf(t.parent) + "/" + Name(t);
		}

		/// <summary>The object's name; where active siblings share it, with its place among them ([1], [2], ...).</summary>
		string Name(Transform t)
		{
			IEnumerable<Transform> siblings = t.parent != null ? t.parent.Cast<Transform>() : m_Roots;
			List<Transform> same = siblings.Where(s => s.name == t.name && s.gameObject.activeInHierarchy).ToList();
			return same.Count > 1 ? t.name + "[" + (same.IndexOf(t) + 1) + "]" : t.name;
		}

		static IEnumerable<GameObject> Above(GameObject target)
		{
			for (Transform t = target.transform; t != null; t = t.parent)
				yield return t.gameObject;
		}

		/// <summary>The object itself or its nearest parent with an active handler of T (ExecuteEvents.GetEventHandler).</summary>
		static GameObject HandlerOf<T>(GameObject target) where T : IEventSystemHandler
		{
			return Above(target).FirstOrDefault(o => Handlers<T>(o).Any());
		}

		static IEnumerable<T> Handlers<T>(GameObject target) where T : IEventSystemHandler
		{
			return target.GetComponents<T>().Where(h => !(h is Behaviour) || ((Behaviour)(object)h).isActiveAndEnabled);
		}

		/// <summary>Calls each active handler of T on the object, logging an exception as the engine does; gives the object when one took it.</summary>
		static GameObject Send<T>(GameObject target, Action<T> call) where T : IEventSystemHandler
		{
			if (target == null)
				return null;
			// A slider sets its value at the pointer's place before the scripts beside it read it (in the editor's views
			// it comes first on its object; the plain form may add it after them).
			List<T> handlers = Handlers<T>(target).OrderBy(h => h is Slider ? 0 : 1).ToList();
			foreach (T handler in handlers)
			{
				try
				{
					call(handler);
				}
				catch (Exception e)
				{
					UnityEngine.Debug.LogException(e);
				}
			}
			return handlers.Count > 0 ? target : null;
		}
	}
}
