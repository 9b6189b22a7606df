/*
 * Accepts client messages and meta responses, and can be cleared.
 */
using Shared.Protocol;

namespace Network
{
    public interface IMetaCommandDispatcher
    {
        void PushMessage(ClientMessage msg);
        void Clear();
        void AddResponse(MetaMessageResponse wrapper);
    }
}
