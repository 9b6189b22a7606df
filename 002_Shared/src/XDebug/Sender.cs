/*
 * Sends debug view commands for a player role to each registered consumer. Every command method
 * builds one message and passes it through Send, which calls ProcessMessage on each consumer in
 * the order the consumers were added. Flush and FlushAll only forward to the consumers. The Sender
 * keeps no messages itself, so with no consumers added every call does nothing.
 */
using System.Collections.Generic;
using Shared;
using Shared.Battle;
using Shared.BinarySerializer;
using static Shared.Battle.BattleTopology;

namespace XDebug
{
    /// <summary>
    /// The trusted side's debug view commands for one player: each call builds its message and
    /// hands it to every consumer, which buffers it until Flush.
    /// </summary>
    public class Sender
    {
        /// <summary>
        /// AddConsumer does not check for duplicates, so a consumer added twice gets every message
        /// and every flush twice.
        /// </summary>
        private readonly List<IMessageConsumer<IDataStruct>> mConsumers = new List<IMessageConsumer<IDataStruct>>();

        public void AddConsumer(IMessageConsumer<IDataStruct> consumer)
        {
            mConsumers.Add(consumer);
        }

        public void InstantiatePrefab(PlayerRole role, string guid, string path, Geom2d.Vector position, float duration)
        {
            Send(role, new InstantiatePrefabMessage(guid, path, new Geom3d.Vector3(position.x, 0, position.y), duration));
        }

        public void DestroyInstance(PlayerRole role, string guid)
        {
            Send(role, new DestroyInstance(guid));
        }

        public void SetText(PlayerRole role, string id, string textPath, string text)
        {
            Send(role, new SetTextMessage(id, textPath, text));
        }

        public void SetEntityProperty(PlayerRole role, ID<IEntity> id, string property, string value)
        {
            Send(role, new SetEntityProperty(id, property, value));
        }

        /// <summary>
        /// An invalid id stands for every entity.
        /// </summary>
        public void RemoveAllEntitiesProperty(PlayerRole role, string property)
        {
            Send(role, new RemoveEntityProperty(ID<IEntity>.Invalid, property));
        }

        public void Flush(PlayerRole role)
        {
            foreach (var consumer in mConsumers)
                consumer.Flush(role);
        }

        public void FlushAll()
        {
            foreach (var consumer in mConsumers)
                consumer.FlushAll();
        }

        /// <summary>
        /// Hands the same message object to each consumer in turn, so no consumer receives its own
        /// copy.
        /// </summary>
        private void Send(PlayerRole role, IDataStruct message)
        {
            foreach (var consumer in mConsumers)
                consumer.ProcessMessage(role, message);
        }
    }
}
