/*
 * Sets network quality parameters, optionally selecting them, and announces parameter changes
 * through an event.
 */
using System;
using Network.Client;
namespace Client.SharedInterfaces
{
    public interface INetworkQualitySelector
    {
        event Action<NetworkQualityParameters> OnQualityParametersChange;

        void SetParameters(NetworkQualityParameters networkQualityParameter, bool select);
    }
}
