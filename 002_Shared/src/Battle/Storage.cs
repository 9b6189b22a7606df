using System;
using System.Collections;
using System.Collections.Generic;
using System.Globalization;
using System.IO;
using System.Xml.Linq;

/// <summary>
/// A named value of a storage tree (map data, scenario, AI templates, rewards). In XML each item
/// is an element named by its kind, with a name attribute and, for a value, a value attribute:
/// &lt;folder name="MapData"&gt;&lt;int name="Team" value="1"/&gt;&lt;/folder&gt;.
/// </summary>
public abstract class StorageItem
{
	protected StorageItem(string name)
	{
		Name = name;
	}

	public string Name { get; internal set; }

	internal abstract string Text { get; }

	public virtual int asInt() { return int.Parse(Text, CultureInfo.InvariantCulture); }
	public virtual float asFloat() { return float.Parse(Text, CultureInfo.InvariantCulture); }
	public virtual double asDouble() { return double.Parse(Text, CultureInfo.InvariantCulture); }
	public virtual byte asByte() { return byte.Parse(Text, CultureInfo.InvariantCulture); }
	public virtual bool asBool() { return bool.Parse(Text); }
	public virtual string asString() { return Text; }
}

public class StorageInt : StorageItem
{
	public StorageInt(string name, int value) : base(name) { Value = value; }
	public int Value;
	internal override string Text { get { return Value.ToString(CultureInfo.InvariantCulture); } }
}

public class StorageFloat : StorageItem
{
	public StorageFloat(string name, float value) : base(name) { Value = value; }
	public float Value;
	internal override string Text { get { return Value.ToString("R", CultureInfo.InvariantCulture); } }
}

public class StorageDouble : StorageItem
{
	public StorageDouble(string name, double value) : base(name) { Value = value; }
	public double Value;
	internal override string Text { get { return Value.ToString("R", CultureInfo.InvariantCulture); } }
}

public class StorageByte : StorageItem
{
	public StorageByte(string name, byte value) : base(name) { Value = value; }
	public byte Value;
	internal override string Text { get { return Value.ToString(CultureInfo.InvariantCulture); } }
}

public class StorageBool : StorageItem
{
	public StorageBool(string name, bool value) : base(name) { Value = value; }
	public bool Value;
	internal override string Text { get { return Value ? "true" : "false"; } }
}

public class StorageString : StorageItem
{
	public StorageString(string name, string value) : base(name) { Value = value; }
	public string Value;
	internal override string Text { get { return Value; } }
}

/// <summary>
/// Raw bytes, base64 in XML.
/// </summary>
public class StorageBinary : StorageItem
{
	public StorageBinary(string name, byte[] value) : base(name) { Value = value; }
	public byte[] Value;
	internal override string Text { get { return Convert.ToBase64String(Value); } }
}

public class StorageItemList : IEnumerable<StorageItem>
{
	private readonly List<StorageItem> mItems = new List<StorageItem>();

	public int Count { get { return mItems.Count; } }

	public StorageItem GetItem(int index) { return mItems[index]; }

	internal void Add(StorageItem item) { mItems.Add(item); }

	public IEnumerator<StorageItem> GetEnumerator() { return mItems.GetEnumerator(); }

	IEnumerator IEnumerable.GetEnumerator() { return mItems.GetEnumerator(); }
}

/// <summary>
/// Items in order; a lookup by name takes the first item of that name. A missing value reads as
/// the given default, or the type's default.
/// </summary>
public class StorageFolder : StorageItem
{
	public StorageFolder() : this(null) { }

	public StorageFolder(string name) : base(name)
	{
		Items = new StorageItemList();
	}

	public StorageItemList Items { get; private set; }

	public int Count { get { return Items.Count; } }

	internal override string Text { get { return null; } }

	public void AddItem(StorageItem item)
	{
		Items.Add(item);
	}

	public StorageItem GetItem(string name)
	{
		foreach (var item in Items)
			if (item.Name == name)
				return item;
		return null;
	}

	public StorageItem GetItem(int index)
	{
		return Items.GetItem(index);
	}

	public StorageFolder GetFolder(string name)
	{
		return GetItem(name) as StorageFolder;
	}

	public int GetItemAsInt(string name, int defValue = 0)
	{
		var item = GetItem(name);
		return item != null ? item.asInt() : defValue;
	}

	public long GetItemAsInt64(string name, long defValue = 0)
	{
		var item = GetItem(name);
		return item != null ? long.Parse(item.asString(), CultureInfo.InvariantCulture) : defValue;
	}

	public float GetItemAsFloat(string name, float defValue = 0)
	{
		var item = GetItem(name);
		return item != null ? item.asFloat() : defValue;
	}

	public double GetItemAsDouble(string name, double defValue = 0)
	{
		var item = GetItem(name);
		return item != null ? item.asDouble() : defValue;
	}

	public byte GetItemAsByte(string name, byte defValue = 0)
	{
		var item = GetItem(name);
		return item != null ? item.asByte() : defValue;
	}

	public bool GetItemAsBool(string name, bool defValue = false)
	{
		var item = GetItem(name);
		return item != null ? item.asBool() : defValue;
	}

	public string GetItemAsString(string name, string defValue = null)
	{
		var item = GetItem(name);
		return item != null ? item.asString() : defValue;
	}
}

/// <summary>
/// Data that is written to and read from a storage folder by name.
/// </summary>
public interface ISerializable
{
	void Deserialize(StorageFolder from);
	void Serialize(StorageFolder to);
}

/// <summary>
/// Reads a storage tree from its XML form (see StorageItem) into a root folder, which takes the
/// name of the document's root folder.
/// </summary>
public static class CStorageSerializer
{
	/// <summary>
	/// False, with an error logged unless silent, for an unreadable file; only the XML form is
	/// read, so binary is false at every caller.
	/// </summary>
	public static bool loadFromFile(string path, StorageFolder root, bool binary, bool silent)
	{
		XDocument xDoc;
		try
		{
			xDoc = XDocument.Load(path);
		}
		catch (Exception e)
		{
			if (!silent)
				Log.e("CStorageSerializer: can't read \"{0}\": {1}", path, e.Message);
			return false;
		}
		return !binary && loadFromXDoc(xDoc, root, silent);
	}

	/// <summary>
	/// False when the root is not a folder or an item is malformed (unknown kind, no name, a value
	/// that does not parse); root then holds what was read before the fault.
	/// </summary>
	public static bool loadFromXDoc(XDocument xDoc, StorageFolder root, bool silent)
	{
		if (xDoc == null || xDoc.Root == null || xDoc.Root.Name.LocalName != "folder")
		{
			if (!silent)
				Log.e("CStorageSerializer: the root element is not a folder");
			return false;
		}
		try
		{
			root.Name = (string)xDoc.Root.Attribute("name");
			ReadItems(xDoc.Root, root);
			return true;
		}
		catch (FormatException e)
		{
			if (!silent)
				Log.e("CStorageSerializer: {0}", e.Message);
			return false;
		}
	}

	private static void ReadItems(XElement element, StorageFolder folder)
	{
		foreach (var child in element.Elements())
		{
			string name = (string)child.Attribute("name");
			string value = (string)child.Attribute("value");
			string kind = child.Name.LocalName;
			if (name == null || (kind != "folder" && value == null))
				throw new FormatException(string.Format("<{0}> needs a name and a value", kind));
			var inv = CultureInfo.InvariantCulture;
			switch (kind)
			{
				case "folder":
					var sub = new StorageFolder(name);
					ReadItems(child, sub);
					folder.AddItem(sub);
					break;
				case "int": folder.AddItem(new StorageInt(name, int.Parse(value, inv))); break;
				case "float": folder.AddItem(new StorageFloat(name, float.Parse(value, inv))); break;
				case "double": folder.AddItem(new StorageDouble(name, double.Parse(value, inv))); break;
				case "byte": folder.AddItem(new StorageByte(name, byte.Parse(value, inv))); break;
				case "bool": folder.AddItem(new StorageBool(name, bool.Parse(value))); break;
				case "string": folder.AddItem(new StorageString(name, value)); break;
				case "binary": folder.AddItem(new StorageBinary(name, Convert.FromBase64String(value))); break;
				default: throw new FormatException(string.Format("unknown item <{0}>", kind));
			}
		}
	}
}
