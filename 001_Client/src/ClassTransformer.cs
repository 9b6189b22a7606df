/*
 * Copies an object's properties into a name-to-value dictionary, and writes such a dictionary back
 * onto an object by property name. Reading covers public and non-public instance properties.
 * Writing looks only at public properties with a setter, so a round trip restores just the public
 * writable values.
 */
using System.Collections.Generic;
using System.Reflection;
using UnityEngine;

public static class ClassTransformer
{
  public static Dictionary<string, object> ClassToDictionary(object classInstance)
  {
    Dictionary<string, object> info = new Dictionary<string, object>();

    BindingFlags flags = BindingFlags.Instance | BindingFlags.Public | BindingFlags.NonPublic | BindingFlags.GetProperty;
    PropertyInfo[] properties = classInstance.GetType().GetProperties(flags);
    foreach (PropertyInfo property in properties)
    {
      info.Add(property.Name, property.GetValue(classInstance, null));    
    }

    return info;
  }

  public static void DictionaryToClass(object classInstance, Dictionary<string, object> info)
  {
    PropertyInfo[] properties = classInstance.GetType().GetProperties();
    foreach (PropertyInfo property in properties)
    {
      foreach(var data in info)
      {
        // Keys with no matching property are ignored, and properties missing from the dictionary
        // keep their value.
        if(property.Name == data.Key && property.CanWrite)
        {
          property.SetValue(classInstance, data.Value, null);
        }
      }
    }
  }
}
