// Stand-in for I2 Localization's LocalizationManager (I2.Loc): one language, its terms read from the text asset
// Resources/I2Languages (a CSV file: a header line, then one "term,translation" line per term; a field holding a
// comma, a quote or a line break is quoted, with quotes doubled).
using System.Collections.Generic;
using System.Text;
using UnityEngine;

namespace I2.Loc
{
	public static class LocalizationManager
	{
		public const string TermsAsset = "I2Languages";

		static Dictionary<string, string> s_Terms;

		/// <summary>The term's translation, or null when the terms file has no such term.</summary>
		public static string GetTranslation(string Term)
		{
			if (s_Terms == null)
				s_Terms = Load();
			string translation;
			return Term != null && s_Terms.TryGetValue(Term, out translation) ? translation : null;
		}

		static Dictionary<string, string> Load()
		{
			Dictionary<string, string> terms = new Dictionary<string, string>();
			TextAsset asset = Resources.Load<TextAsset>(TermsAsset);
			if (asset == null)
			{
				Debug.LogError("I2 Localization: no terms file Resources/" + TermsAsset);
				return terms;
			}
			List<List<string>> rows = ReadCsv(asset.text);
			for (int i = 1; i < rows.Count; i++)
				if (rows[i].Count >= 2)
					terms[rows[i][0]] = rows[i][1];
			return terms;
		}

		static List<List<string>> ReadCsv(string text)
		{
			List<List<string>> rows = new List<List<string>>();
			List<string> row = new List<string>();
			StringBuilder field = new StringBuilder();
			bool quoted = false;
			for (int i = 0; i < text.Length; i++)
			{
				char c = text[i];
				if (quoted)
				{
					if (c != '"')
						field.Append(c);
					else if (i + 1 < text.Length && text[i + 1] == '"')
						field.Append(text[++i]);
					else
						quoted = false;
				}
				else if (c == '"')
					quoted = true;
				else if (c == ',')
				{
					row.Add(field.ToString());
					field.Clear();
				}
				else if (c == '\n' || c == '\r')
				{
					if (c == '\r' && i + 1 < text.Length && text[i + 1] == '\n')
						i++;
					row.Add(field.ToString());
					field.Clear();
					rows.Add(row);
					row = new List<string>();
				}
				else
					field.Append(c);
			}
			if (field.Length > 0 || row.Count > 0)
			{
				row.Add(field.ToString());
				rows.Add(row);
			}
			return rows;
		}
	}
}
