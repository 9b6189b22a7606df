using System;
using System.Collections;
using System.Collections.Generic;
using System.Net;
using System.Net.Sockets;
using System.Reflection;
using System.Text;
using System.Threading.Tasks;
using MobaUI;
using UnityEngine;
using UnityEngine.UI;
using Xunit;

namespace Tests
{
	public class EngineTests
	{
		static void SetField(object target, string name, object value)
		{
			// Reflection reaches private serialized fields. A wrong name makes GetField return
			// null, so SetValue throws and the test fails.
			target.GetType().GetField(name, BindingFlags.Instance | BindingFlags.NonPublic | BindingFlags.Public).SetValue(target, value);
		}

		[Fact]
		public void TogglesGroupControlClonesItsPrototypeAndTheGroupKeepsOneToggleOn()
		{
			EngineLoop.Reset();
			GameObject root = new GameObject("Toggles");
			// Components added to an inactive object get no Awake or OnEnable until it is
			// activated, so the control first runs only after its fields are set below.
			root.SetActive(false);
			ToggleGroup group = root.AddComponent<ToggleGroup>();
			GameObject list = new GameObject("List", typeof(RectTransform));
			list.transform.SetParent(root.transform);
			VerticalLayoutGroup layout = list.AddComponent<VerticalLayoutGroup>();
			GameObject prototype = new GameObject("Item");
			prototype.transform.SetParent(root.transform);
			ToolbarItem item = prototype.AddComponent<ToolbarItem>();
			item.Toggle = prototype.AddComponent<Toggle>();
			GameObject label = new GameObject("Label", typeof(RectTransform));
			label.transform.SetParent(prototype.transform);
			SetField(item, "_textLabel", label.AddComponent<Text>());
			TogglesGroupControl control = root.AddComponent<TogglesGroupControl>();
			SetField(control, "_toggleGroup", group);
			SetField(control, "_prototypeToolbarItem", item);
			SetField(control, "_verticalLayoutGroup", layout);
			root.SetActive(true);

			control.CreateToggle(0, "first");
			control.CreateToggle(1, "second");
			Assert.False(prototype.activeSelf);
			Assert.Equal(2, list.transform.childCount);
			ToolbarItem a = list.transform.GetChild(0).GetComponent<ToolbarItem>(), b = list.transform.GetChild(1).GetComponent<ToolbarItem>();
			Assert.NotSame(item, a);
			Assert.Equal("first", a.GetComponentInChildren<Text>().text);
			Assert.Equal("second", b.GetComponentInChildren<Text>().text);
			// The prototype's own label stays empty, so the text went only to the copies.
			Assert.Equal("", label.GetComponent<Text>().text);
			Assert.Same(a.gameObject, a.Toggle.gameObject);
			// Unity names an Instantiate copy after its source with "(Clone)" appended.
			Assert.Equal("Item(Clone)", a.name);

			// Both toggles share one ToggleGroup, so turning the second on turns the first off.
			control.SetActiveToggle(0);
			control.SetActiveToggle(1);
			Assert.False(a.Toggle.isOn);
			Assert.True(b.Toggle.isOn);
		}

		static int FreePort()
		{
			// Port 0 lets the system pick a free port, which is read back and released for
			// HttpListener to bind.
			TcpListener l = new TcpListener(IPAddress.Loopback, 0);
			l.Start();
			int port = ((IPEndPoint)l.LocalEndpoint).Port;
			l.Stop();
			return port;
		}

		class Poster : MonoBehaviour
		{
			public string Url;
			public WWW Www;

			public IEnumerator Post()
			{
				// Passing a body makes WWW send a POST, with the dictionary supplying the request
				// headers.
				Www = new WWW(Url, Encoding.ASCII.GetBytes("{\"a\":1}"), new Dictionary<string, string> { { "Content-Type", "application/json" } });
				yield return Www;
			}
		}

		[Fact]
		public void WwwPostsToTheServerAndAWaitingCoroutineGetsTheAnswerAndItsStatusLine()
		{
			EngineLoop.Reset();
			string prefix = "http://127.0.0.1:" + FreePort() + "/";
			using (HttpListener listener = new HttpListener())
			{
				listener.Prefixes.Add(prefix);
				listener.Start();
				Task server = Task.Run(() =>
				{
					// GetContext blocks until one request arrives, so the server runs on its own
					// task.
					HttpListenerContext ctx = listener.GetContext();
					string body = new System.IO.StreamReader(ctx.Request.InputStream).ReadToEnd();
					// The method, content type and body are echoed back, so the client's text
					// shows exactly what it sent.
					byte[] answer = Encoding.UTF8.GetBytes(ctx.Request.HttpMethod + " " + ctx.Request.ContentType + " " + body);
					ctx.Response.StatusCode = 404;
					ctx.Response.OutputStream.Write(answer, 0, answer.Length);
					ctx.Response.Close();
				});
				Poster poster = new GameObject("poster").AddComponent<Poster>();
				poster.Url = prefix + "auth/login";
				poster.StartCoroutine(poster.Post());
				// This takes at most 500 steps of 0.02 s, each followed by 5 ms of real time for
				// the request to travel.
				for (int i = 0; i < 500 && !poster.Www.isDone; i++)
				{
					EngineLoop.Step(0.02f);
					System.Threading.Thread.Sleep(5);
				}
				// One more step lets the coroutine waiting on the finished WWW resume.
				EngineLoop.Step(0.02f);
				// Wait rethrows any exception from the server task.
				server.Wait();
				Assert.True(poster.Www.isDone);
				Assert.Equal("POST application/json {\"a\":1}", poster.Www.text);
				Assert.Equal("404 Not Found", poster.Www.error);
				Assert.StartsWith("HTTP/1.1 404", poster.Www.responseHeaders["STATUS"]);
			}
		}
	}
}
