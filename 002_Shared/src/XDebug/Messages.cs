/*
 * Defines the debug view messages sent to a player: a prefab to show, an instance to destroy, a
 * text to set, and an entity property to set or remove. Each one is an IDataStruct with public
 * fields and two constructors: a parameterless one that leaves the fields at their defaults, and
 * one that fills them all. Serialize hands every field to the serializer by ref, in declaration
 * order, and returns true. That call order is the field order of the message.
 */
using Shared;
using Shared.Battle;
using Shared.BinarySerializer;

namespace XDebug
{
    /// <summary>
    /// Shows a debug prefab under the name GUID at Position for Duration seconds (negative: until
    /// destroyed).
    /// </summary>
    public class InstantiatePrefabMessage : IDataStruct
    {
        public string GUID;
        public string Path;
        public Geom3d.Vector3 Position;
        public float Duration;

        public InstantiatePrefabMessage() { }

        public InstantiatePrefabMessage(string guid, string path, Geom3d.Vector3 position, float duration)
        {
            GUID = guid;
            Path = path;
            Position = position;
            Duration = duration;
        }

        public bool Serialize(IBinarySerializer dst)
        {
            dst.Add(ref GUID);
            dst.Add(ref Path);
            // Position is three-dimensional. Sender.InstantiatePrefab places the battle's 2D point
            // on it at height 0, so (3, 5) goes out as (3, 0, 5).
            dst.Add(ref Position);
            dst.Add(ref Duration);
            return true;
        }
    }

    public class DestroyInstance : IDataStruct
    {
        /// <summary>
        /// The same name an InstantiatePrefabMessage gave the instance that is to be destroyed.
        /// </summary>
        public string GUID;

        public DestroyInstance() { }

        public DestroyInstance(string guid)
        {
            GUID = guid;
        }

        public bool Serialize(IBinarySerializer dst)
        {
            dst.Add(ref GUID);
            return true;
        }
    }

    /// <summary>
    /// Sets the text at TextPath inside the instance named ID.
    /// </summary>
    public class SetTextMessage : IDataStruct
    {
        public string ID;
        public string TextPath;
        public string Text;

        public SetTextMessage() { }

        public SetTextMessage(string id, string textPath, string text)
        {
            ID = id;
            TextPath = textPath;
            Text = text;
        }

        public bool Serialize(IBinarySerializer dst)
        {
            dst.Add(ref ID);
            dst.Add(ref TextPath);
            dst.Add(ref Text);
            return true;
        }
    }

    public class SetEntityProperty : IDataStruct
    {
        /// <summary>
        /// Names a battle entity by ID&lt;IEntity&gt; instead of by a string name as the other
        /// messages do, and the value travels as text.
        /// </summary>
        public ID<IEntity> ID;
        public string Property;
        public string Value;

        public SetEntityProperty() { }

        public SetEntityProperty(ID<IEntity> id, string property, string value)
        {
            ID = id;
            Property = property;
            Value = value;
        }

        public bool Serialize(IBinarySerializer dst)
        {
            dst.Add(ref ID);
            dst.Add(ref Property);
            dst.Add(ref Value);
            return true;
        }
    }

    /// <summary>
    /// An invalid ID removes the property from every entity.
    /// </summary>
    public class RemoveEntityProperty : IDataStruct
    {
        public ID<IEntity> ID;
        public string Property;

        public RemoveEntityProperty() { }

        public RemoveEntityProperty(ID<IEntity> id, string property)
        {
            ID = id;
            Property = property;
        }

        public bool Serialize(IBinarySerializer dst)
        {
            dst.Add(ref ID);
            dst.Add(ref Property);
            return true;
        }
    }
}
