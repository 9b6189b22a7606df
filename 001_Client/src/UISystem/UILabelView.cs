/*
 * Thin wrapper over a legacy UI Text that sets its text and color.
 */
using UnityEngine;

namespace UISystem
{
    public class UILabelView : View
    {
        [SerializeField]
        private UnityEngine.UI.Text _label;

        public void SetText(string text)
        {
            // The assignment is skipped when the value is unchanged.
            if (_label.text != text)
            {
                _label.text = text;
            }
        }

        public void SetColor(Color newColor)
        {
            if (_label.color != newColor)
            {
                _label.color = newColor;
            }
        }
    }
}
