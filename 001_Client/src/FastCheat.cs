/*
 * A button helper that passes its Name to OnCheat on each click.
 */
using System;
using UnityEngine;
using UnityEngine.UI;

[RequireComponent(typeof(Button))]
public class FastCheat : MonoBehaviour
{
    public Action<string> OnCheat;
    public string Name;

    private void Start()
    {
        // The listener is added once in Start and is never removed.
        GetComponent<Button>().onClick.AddListener(processClick);
    }

    private void processClick()
    {
        if (OnCheat != null)
        {
            OnCheat(Name);
        }
    }

    private void OnValidate()
    {
        // In the editor, an empty Name is filled from the first child Text label, so the button's
        // caption becomes its cheat name.
        if (string.IsNullOrEmpty(Name))
        {
            var buttonText = GetComponentInChildren<Text>();
            if (buttonText != null)
            {
                Name = buttonText.text;
            }
        }
    }
}
