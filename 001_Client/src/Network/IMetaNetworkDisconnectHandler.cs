/*
 * Assembly-internal hook given a Photon system message on meta disconnect. It returns a bool.
 */
using Network.Client;

namespace Network
{
    interface IMetaNetworkDisconnectHandler
    {
        bool OnMetaDisconnect(PhotonSystemMessage msg);
    }
}
