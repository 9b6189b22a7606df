/*
 * A labelled toggle carrying an int id. ItemClicked reports the id only while the toggle is on, so
 * switching it off sends nothing.
 */
using System;
using UnityEngine;
using UnityEngine.UI;

namespace MobaUI
{
    public class ToolbarItem : MonoBehaviour
    {
        public event Action<int> OnItemClicked;
        public Toggle Toggle;

        [SerializeField]
        private Text _textLabel;

        public int ItemId { get; private set; }

        public void Init(int itemId, string text)
        {
            ItemId = itemId;
            _textLabel.text = text;
        }

        public void ItemClicked()
        {
            if (Toggle.isOn && OnItemClicked != null) OnItemClicked(ItemId);
        }

        public ToolbarItem Clone()
        {
            // Copies the whole game object and returns the copy's component; the copy starts with
            // no parent.
            return Instantiate(gameObject).GetComponent<ToolbarItem>();
        }
    }
}
