/*
 * Shows name/value rows under two parents and clones each parent's first child as a row template;
 * Awake hides the templates. SetProperty adds or updates a row, RemoveProperty removes one, and
 * the whole widget hides when no rows remain.
 */
using System.Collections.Generic;
using UnityEngine;
using UnityEngine.UI;

namespace Visual
{
	public class DebugWidget : MonoBehaviour
	{
		public Text HeaderText;
		public Transform NamesParent;
		public Transform ValuesParent;

		private Dictionary<string, Text> nameTexts = new Dictionary<string, Text>();
		private Dictionary<string, Text> valueTexts = new Dictionary<string, Text>();

		public void Awake()
		{
			NamesParent.GetChild(0).gameObject.SetActive(false);
			ValuesParent.GetChild(0).gameObject.SetActive(false);
		}

		public void SetProperty(string name, string value)
		{
			Text valueText;
			// A new name creates both its name row and its value row; an existing name only
			// updates the value text.
			if (!valueTexts.TryGetValue(name, out valueText))
			{
				var nameText = Instantiate(NamesParent.GetChild(0).gameObject).GetComponent<Text>();
				nameText.gameObject.name = name;
				nameText.gameObject.SetActive(true);
				nameText.text = name;
				nameText.transform.SetParent(NamesParent, false);
				nameTexts[name] = nameText;

				valueText = Instantiate(ValuesParent.GetChild(0).gameObject).GetComponent<Text>();
				valueText.gameObject.name = name;
				valueText.gameObject.SetActive(true);
				valueText.transform.SetParent(ValuesParent, false);
				valueTexts[name] = valueText;
			}

			valueText.text = value;

			checkCount();
		}

		public void RemoveProperty(string name)
		{
			if (valueTexts.ContainsKey(name))
			{
				// The row is destroyed while the parent has more than one child and is only hidden
				// otherwise.
				if (ValuesParent.childCount > 1)
				{
					Destroy(valueTexts[name].gameObject);
				}
				else
				{
					valueTexts[name].gameObject.SetActive(false);
				}

				valueTexts.Remove(name);
			}

			if (nameTexts.ContainsKey(name))
			{
				if (NamesParent.childCount > 1)
				{
					Destroy(nameTexts[name].gameObject);
				}
				else
				{
					nameTexts[name].gameObject.SetActive(false);
				}

				nameTexts.Remove(name);
			}

			checkCount();
		}

		private void checkCount()
		{
			// Hides the widget when no name rows remain and shows it again once one is added.
			gameObject.SetActive(nameTexts.Count > 0);
		}
	}
}
