/*
 * Bridges a network-quality GUI controller to INetworkQualitySelector: changes from the controller
 * are raised again as OnQualityParametersChange, and presets are pushed into the controller
 * through SetParameters.
 */
using System;
using Network.Client;

namespace Client.SharedInterfaces
{
    public class NetworkQualitySelector : INetworkQualitySelector
    {
        public event Action<NetworkQualityParameters> OnQualityParametersChange;

        private GUIChangeNetworkQualityController _selector;

        public NetworkQualitySelector(GUIChangeNetworkQualityController guiSelector)
        {
            // With a null controller nothing is subscribed and _selector stays null, so
            // SetParameters and InitDefaultParams need a non-null controller.
            if (guiSelector != null)
            {
                _selector = guiSelector;
                _selector.NetworkSettingsChanged +=
                    networkQualityParameters =>
                    {
                        if (OnQualityParametersChange != null)
                            OnQualityParametersChange(networkQualityParameters);
                    };
            }
        }

        public void InitDefaultParams()
        {
            // Registers seven presets and selects only the first, default-constructed one; the
            // meaning of the four numbers is defined by NetworkQualityParameters.
            SetParameters(new NetworkQualityParameters(), true); //default params
            SetParameters(new NetworkQualityParameters(50, 5, 200, 10), false);
            SetParameters(new NetworkQualityParameters(140, 10, 300, 10), false);
            SetParameters(new NetworkQualityParameters(200, 20, 500, 10), false);
            SetParameters(new NetworkQualityParameters(260, 20, 700, 10), false);
            SetParameters(new NetworkQualityParameters(325, 50, 800, 10), false);
            SetParameters(new NetworkQualityParameters(500, 50, 700, 10), false);
        }

        public void SetParameters(NetworkQualityParameters networkQualityParameter, bool select)
        {
            _selector.SetNetworkQualityParameters(networkQualityParameter, select);
        }
    }
}
