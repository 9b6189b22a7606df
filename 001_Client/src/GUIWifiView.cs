/*
 * View holding the ping value label and the ms unit label that GUIWifiController enables and
 * disables.
 */
using UnityEngine;
using UnityEngine.UI;

public class GUIWifiView : UISystem.View
{
   public Text PingText;
   public Text MsText;
}
