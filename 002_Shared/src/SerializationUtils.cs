/*
 * Converts 3D and 2D vectors to and from StorageFolder nodes that hold float items X, Y and, for
 * 3D, Z, under the given folder name. Each deserializer returns a default when the folder is null,
 * which is zero unless a default is passed.
 */
using Geom2d;
using Geom3d;

namespace Shared
{
  public static class SerializationUtils
  {
    public static StorageFolder SerializeVector3(string name, Vector3 value)
    {
      StorageFolder f = new StorageFolder(name);
      f.AddItem(new StorageFloat("X", value.x));
      f.AddItem(new StorageFloat("Y", value.y));
      f.AddItem(new StorageFloat("Z", value.z));
      return f;
    }

    /// <summary>
    /// Same as the two-argument overload, with Vector3.zero as the default for a null folder.
    /// </summary>
    public static Vector3 DeserializeVector3(StorageFolder folder)
    {
      return DeserializeVector3(folder, Vector3.zero);
    }

    public static Vector3 DeserializeVector3(StorageFolder folder, Vector3 defValue)
    {
      if (folder == null)
      {
        return defValue;
      }
      return new Vector3(folder.GetItemAsFloat("X"), folder.GetItemAsFloat("Y"), folder.GetItemAsFloat("Z"));
    }

    public static StorageFolder SerializeVector(string name, Vector value)
    {
      StorageFolder f = new StorageFolder(name);
      f.AddItem(new StorageFloat("X", value.x));
      f.AddItem(new StorageFloat("Y", value.y));

      return f;
    }

    /// <summary>
    /// Same as the two-argument overload, with Vector.Zero as the default for a null folder.
    /// </summary>
    public static Vector DeserializeVector(StorageFolder folder)
    {
      return DeserializeVector(folder, Vector.Zero);
    }

    public static Vector DeserializeVector(StorageFolder folder, Vector defValue)
    {
      if (folder == null)
      {
        return defValue;
      }

      return new Vector(folder.GetItemAsFloat("X"), folder.GetItemAsFloat("Y"));
    }
  }
}
