/*
 * Shows exactly one of the victory and defeat texts, chosen by the win flag.
 */
using UnityEngine;

namespace Client
{
    public class WinLose : MonoBehaviour
    {
        public Transform VictoryText;
        public Transform DefeatText;

        public void SetResult(bool win)
        {
            VictoryText.gameObject.SetActive(win);
            DefeatText.gameObject.SetActive(!win);
        }
    }
}
