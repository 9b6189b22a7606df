// Stand-in for TextMeshPro (TMPro): a UI text that holds the text and colour that code sets and reads. It draws
// nothing, so the rendered size (bounds, preferredWidth) stays zero.
using UnityEngine;
using UnityEngine.UI;

namespace TMPro
{
	public class TMP_Text : Graphic
	{
		string m_Text = string.Empty;

		public string text
		{
			get { return m_Text; }
			set { m_Text = value; }
		}

		public Bounds bounds
		{
			get { return default(Bounds); }
		}

		public float preferredWidth
		{
			get { return 0f; }
		}

		public void SetText(string text)
		{
			m_Text = text;
		}

		/// <summary>Writes arg0 where the text has {0}.</summary>
		public void SetText(string text, float arg0)
		{
			m_Text = string.Format(text, arg0);
		}
	}

	public class TextMeshProUGUI : TMP_Text
	{
	}
}
