// Stand-in for the Unity engine (not rebuilt): JsonUtility, JSON of the fields the engine's serializer
// keeps (public or [SerializeField], not [NonSerialized]): numbers, strings, bools, enums as numbers,
// arrays, lists and [Serializable] classes and structs; it calls ISerializationCallbackReceiver.
using System;
using System.Collections;
using System.Collections.Generic;
using System.Globalization;
using System.Reflection;
using System.Text.Json;
using System.Text.Json.Nodes;

namespace UnityEngine
{
	public static partial class JsonUtility
	{
		const BindingFlags AnyField = BindingFlags.Instance | BindingFlags.Public | BindingFlags.NonPublic;

		public static T FromJson<T>(string json)
		{
			if (string.IsNullOrEmpty(json))
				return default(T);
			JsonNode node = JsonNode.Parse(json);
			if (!(node is JsonObject))
				throw new ArgumentException("JSON must represent an object type.");
			return (T)Read(node, typeof(T));
		}

		public static string ToJson(object obj)
		{
			return obj == null ? "" : Write(obj).ToJsonString();
		}

		static IEnumerable<FieldInfo> Fields(Type type)
		{
			List<FieldInfo> fields = new List<FieldInfo>();
			for (Type t = type; t != null && t != typeof(object) && t != typeof(Object) && t != typeof(ValueType); t = t.BaseType)
				foreach (FieldInfo f in t.GetFields(AnyField | BindingFlags.DeclaredOnly))
					if (Object.IsSerialized(f))
						fields.Insert(0, f);
			return fields;
		}

		static Type ElementType(Type type)
		{
			if (type.IsArray)
				return type.GetElementType();
			if (type.IsGenericType && type.GetGenericTypeDefinition() == typeof(List<>))
				return type.GetGenericArguments()[0];
			return null;
		}

		static object Read(JsonNode node, Type type)
		{
			if (node == null)
				return type.IsValueType ? Activator.CreateInstance(type) : null;
			if (type == typeof(string))
				return node.GetValueKind() == JsonValueKind.String ? node.GetValue<string>() : node.ToJsonString();
			if (type == typeof(bool))
				return node.GetValueKind() == JsonValueKind.True || (node.GetValueKind() == JsonValueKind.Number && node.GetValue<double>() != 0);
			if (type.IsEnum)
				return Enum.ToObject(type, Convert.ToInt64(node.GetValue<double>()));
			if (type.IsPrimitive || type == typeof(decimal))
				return Convert.ChangeType(node.GetValueKind() == JsonValueKind.String ? double.Parse(node.GetValue<string>(), CultureInfo.InvariantCulture) : node.GetValue<double>(), type, CultureInfo.InvariantCulture);
			Type element = ElementType(type);
			if (element != null)
			{
				JsonArray items = node as JsonArray ?? new JsonArray();
				IList list = type.IsArray ? Array.CreateInstance(element, items.Count) : (IList)Activator.CreateInstance(type);
				for (int i = 0; i < items.Count; i++)
				{
					object item = Read(items[i], element);
					if (type.IsArray)
						list[i] = item;
					else
						list.Add(item);
				}
				return list;
			}
			if (typeof(Object).IsAssignableFrom(type) || !(node is JsonObject))
				return null;
			object result = Activator.CreateInstance(type, true);
			JsonObject obj = (JsonObject)node;
			foreach (FieldInfo f in Fields(type))
			{
				JsonNode value;
				if (obj.TryGetPropertyValue(f.Name, out value))
					f.SetValue(result, Read(value, f.FieldType));
			}
			(result as ISerializationCallbackReceiver)?.OnAfterDeserialize();
			return result;
		}

		static JsonNode Write(object value)
		{
			if (value == null)
				return null;
			Type type = value.GetType();
			if (value is string || value is bool)
				return JsonValue.Create(value);
			if (type.IsEnum)
				return JsonValue.Create(Convert.ToInt64(value));
			if (type.IsPrimitive || value is decimal)
				return JsonValue.Create(Convert.ToDouble(value, CultureInfo.InvariantCulture));
			if (ElementType(type) != null)
			{
				JsonArray array = new JsonArray();
				foreach (object item in (IList)value)
					array.Add(Write(item));
				return array;
			}
			(value as ISerializationCallbackReceiver)?.OnBeforeSerialize();
			JsonObject obj = new JsonObject();
			foreach (FieldInfo f in Fields(type))
			{
				Type ft = f.FieldType;
				// Fields that hold a UnityEngine.Object are left out here, while Unity writes them
				// as an object holding an instanceID.
				if (ft.IsValueType || ft == typeof(string) || ElementType(ft) != null || (ft.IsSerializable && !typeof(Object).IsAssignableFrom(ft)))
					obj[f.Name] = Write(f.GetValue(value)) ?? (ft == typeof(string) ? JsonValue.Create("") : null);
			}
			return obj;
		}
	}
}
