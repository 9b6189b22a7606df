using System.Collections.Generic;

namespace UISystem {

  /// <summary>
  /// Class that holds in View data about elements (dictionary with data for <see cref="View"/>).
  /// Can be passing in ShowWindow(userObject: new UIData(dictionary)).
  /// Unpacking with GetDataForKey(keyName), if data not exist it will return null
  /// </summary>
  [System.Serializable]
  public class UIData
  {
    /// <summary>
    /// Словарь параметров перехода
    /// </summary>
    [UnityEngine.SerializeField]
    private Dictionary<string,object> _dataDictionary;

    /// <summary>
    /// ctor
    /// </summary>
    /// <param name="dataDictionary">Словарь параметров перехода</param>
    public UIData( Dictionary<string,object> dataDictionary )
    {
      _dataDictionary = dataDictionary;
    }

    /// <summary>
    /// Распаковка по ключу(имени) параметра
    /// </summary>
    /// <param name="key">Ключ параметра</param>
    /// <returns>Значения параметра</returns>
    public object GetDataForKey(string key)
    {
      // A missing key, or a dictionary that was never set, both give null, so a stored null cannot
      // be told apart from an absent entry.
      object val = null;
      if( _dataDictionary != null )
      {
        // Throws if key is null while a dictionary is present.
        _dataDictionary.TryGetValue(key, out val);
      }
      return val;
    }
  }
}
