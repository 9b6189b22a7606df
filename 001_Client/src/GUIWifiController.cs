/*
 * Shows the current network ping in the wifi popup. Showing the window fills the labels at once
 * and registers Update with the Director's scheduler, passing 5.0f; hiding unregisters it if the
 * Director still exists. Update writes the ping from NetworkStatDataProvider, which the caller
 * assigns. While no provider is set, Update clears the ping and hides the ms label.
 */
using I2.Loc;
using Network.Client;
using UISystem;
using UnityEngine;

public class GUIWifiController : BaseWindowController
{
   public INetworkStatDataProvider NetworkStatDataProvider;

   private GUIWifiView _wifiView;

   public GUIWifiController(UIData data, Constants.WindowType type) : base(data, type) {}

   private GUIWifiView WifiView
   {
      get
      {
         if (_wifiView == null)
               _wifiView = View as GUIWifiView;
         return _wifiView;
      }
   }

   public override void ShowWindow(int priority)
   {
      base.ShowWindow(priority);
      Update();
      Director.Instance.Scheduler.ScheduleUpdate(Update, 5.0f);
   }

   public override void HideWindow()
   {
      base.HideWindow();

      if (Director.Exists)
        Director.Instance.Scheduler.Unschedule(Update, false);
   }

   private void Update()
   {
      if (NetworkStatDataProvider != null)
      {
         WifiView.PingText.text = NetworkStatDataProvider.NetworkStatData.Ping.ToString();

         if (!WifiView.MsText.enabled)
            WifiView.MsText.enabled = true;
      }
      else
      {
         WifiView.PingText.text = string.Empty;

         if (WifiView.MsText.enabled)
            WifiView.MsText.enabled = false;
      }
   }
}
