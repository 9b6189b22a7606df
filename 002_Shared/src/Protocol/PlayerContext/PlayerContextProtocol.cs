namespace Shared.Protocol.PlayerContext
{
    using BinarySerializer;
    using Shared.Protocol;
}
