/*
 * Button view that also shows the player's name and level on its own labels; the header view fills
 * these labels through the Setup methods.
 */
using TMPro;
using UnityEngine;
using UnityEngine.UI;
using UISystem;

namespace Client.UI
{
    public class GUIPlayerInfoButtonView : UIButtonView
    {
        [SerializeField]
        private Image _imgPlayerAvatar;

        [SerializeField]
        private TextMeshProUGUI _lblPlayerLevel;

        [SerializeField]
        private TextMeshProUGUI _lblPlayerName;

        public void SetupPlayerName(string name)
        {
            _lblPlayerName.text = name;
        }

        public void SetupPlayerLevel(int level)
        {
            // The level is written as plain digits, so 12 becomes "12".
            _lblPlayerLevel.text = level.ToString();
        }

        public void SetupPlayerAvatar(string path)
        {
            if (!string.IsNullOrEmpty(path))
            {
            }
        }
    }
}
