/*
 * Shows the given string in the serialized label.
 */
using UnityEngine;
using UnityEngine.UI;

namespace MobaUI
{
    public class TextableItem : MonoBehaviour
    {
        [SerializeField]
        private Text _text;

        public void Init(string name)
        {
            _text.text = name;
        }
    }
}
