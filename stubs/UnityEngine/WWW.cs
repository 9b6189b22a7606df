// Stand-in for the Unity engine (not rebuilt): WWW, a real HTTP request over System.Net.Http (or a read
// of a file:// URL), run in the background; a coroutine waits on it until isDone. Ping sends a real ICMP
// echo with System.Net.NetworkInformation.
using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using System.Net.Http;
using System.Text;
using System.Threading.Tasks;

namespace UnityEngine
{
	public partial class WWW : CustomYieldInstruction, IDisposable
	{
		static readonly HttpClient s_Http = new HttpClient();

		readonly string m_Url;
		readonly string m_CacheFile;
		volatile bool m_Done;
		byte[] m_Bytes;
		string m_Error;
		Dictionary<string, string> m_Headers;

		public WWW(string url) : this(url, null, null, null)
		{
		}

		public WWW(string url, byte[] postData, Dictionary<string, string> headers) : this(url, postData, headers, null)
		{
		}

		WWW(string url, byte[] postData, Dictionary<string, string> headers, string cacheFile)
		{
			m_Url = url;
			m_CacheFile = cacheFile;
			Task.Run(() => Fetch(postData, headers));
		}

		/// <summary>Reads the bundle from the cache when this hash of it is there, else downloads it and keeps it there.</summary>
		public static WWW LoadFromCacheOrDownload(string url, Hash128 hash, uint crc)
		{
			// Ignores crc; Unity checks the bundle against a nonzero crc and fails the load on a
			// mismatch.
			return new WWW(url, null, null, Caching.PathOf(url, hash));
		}

		async Task Fetch(byte[] postData, Dictionary<string, string> headers)
		{
			try
			{
				if (m_CacheFile != null && File.Exists(m_CacheFile))
					m_Bytes = File.ReadAllBytes(m_CacheFile);
				else if (m_Url.StartsWith("file://", StringComparison.OrdinalIgnoreCase))
					m_Bytes = ReadFile(m_Url.Substring("file://".Length));
				else
					await Send(postData, headers);
				if (m_CacheFile != null && m_Error == null && !File.Exists(m_CacheFile))
				{
					Directory.CreateDirectory(Path.GetDirectoryName(m_CacheFile));
					File.WriteAllBytes(m_CacheFile, m_Bytes);
				}
			}
			catch (Exception e)
			{
				m_Error = (e is AggregateException || e is HttpRequestException) && e.InnerException != null ? e.InnerException.Message : e.Message;
			}
			m_Done = true;
		}

		byte[] ReadFile(string path)
		{
			while (path.StartsWith("//"))
				path = path.Substring(1);
			if (!File.Exists(path))
				throw new FileNotFoundException("Couldn't open file " + path);
			return File.ReadAllBytes(path);
		}

		async Task Send(byte[] postData, Dictionary<string, string> headers)
		{
			HttpRequestMessage request = new HttpRequestMessage(postData == null ? HttpMethod.Get : HttpMethod.Post, m_Url);
			if (postData != null)
				request.Content = new ByteArrayContent(postData);
			if (headers != null)
				foreach (KeyValuePair<string, string> h in headers)
					if (!request.Headers.TryAddWithoutValidation(h.Key, h.Value) && request.Content != null)
					{
						request.Content.Headers.Remove(h.Key);
						request.Content.Headers.TryAddWithoutValidation(h.Key, h.Value);
					}
			using (HttpResponseMessage response = await s_Http.SendAsync(request))
			{
				Dictionary<string, string> received = new Dictionary<string, string>(StringComparer.OrdinalIgnoreCase);
				received["STATUS"] = "HTTP/" + response.Version + " " + (int)response.StatusCode + " " + response.ReasonPhrase;
				foreach (KeyValuePair<string, IEnumerable<string>> h in response.Headers.Concat(response.Content.Headers))
					received[h.Key] = string.Join(", ", h.Value);
				m_Headers = received;
				m_Bytes = await response.Content.ReadAsByteArrayAsync();
				if (!response.IsSuccessStatusCode)
					m_Error = (int)response.StatusCode + " " + response.ReasonPhrase;
			}
		}

		public string url
		{
			get { return m_Url; }
		}

		public bool isDone
		{
			get { return m_Done; }
		}

		public override bool keepWaiting
		{
			get { return !m_Done; }
		}

		public float progress
		{
			// Jumps from 0 to 1; Unity's WWW reports partial download progress.
			get { return m_Done ? 1f : 0f; }
		}

		public string error
		{
			get { return m_Done ? m_Error : null; }
		}

		public byte[] bytes
		{
			get { return m_Done && m_Bytes != null ? m_Bytes : new byte[0]; }
		}

		public string text
		{
			// Always decodes UTF-8; Unity's WWW honours the charset in the response's
			// Content-Type.
			get { return m_Done && m_Bytes != null ? Encoding.UTF8.GetString(m_Bytes) : ""; }
		}

		public Dictionary<string, string> responseHeaders
		{
			get { return m_Done && m_Headers != null ? m_Headers : new Dictionary<string, string>(); }
		}

		public Texture2D texture
		{
			get
			{
				Texture2D t = new Texture2D(2, 2);
				t.LoadImage(bytes);
				return t;
			}
		}

		public AssetBundle assetBundle
		{
			get { return m_Done && m_Bytes != null ? AssetBundle.FromBytes(Path.GetFileName(m_Url.Split('?')[0]), m_Bytes) : null; }
		}

		/// <summary>
		/// Does nothing; Unity's Dispose aborts a request that is still running and frees its data.
		/// </summary>
		public void Dispose()
		{
		}
	}

	public sealed partial class Ping
	{
		readonly string m_Ip;
		volatile bool m_Done;
		int m_Time = -1;

		public Ping(string address)
		{
			m_Ip = address;
			Task.Run(() =>
			{
				try
				{
					using (System.Net.NetworkInformation.Ping ping = new System.Net.NetworkInformation.Ping())
					{
						// Takes a host name as well; Unity's Ping takes only an IP address.
						System.Net.NetworkInformation.PingReply reply = ping.Send(address, 1000);
						if (reply.Status == System.Net.NetworkInformation.IPStatus.Success)
							m_Time = (int)reply.RoundtripTime;
					}
				}
				catch (Exception)
				{
				}
				m_Done = true;
			});
		}

		public string ip
		{
			get { return m_Ip; }
		}

		public bool isDone
		{
			get { return m_Done; }
		}

		/// <summary>The round trip in milliseconds, -1 until done or when no reply came.</summary>
		public int time
		{
			get { return m_Done ? m_Time : -1; }
		}

		public void DestroyPing()
		{
		}
	}
}
