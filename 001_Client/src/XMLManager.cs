/*
 * Static helpers that read XML into flat maps from element name to text and write a map back as
 * the children of an existing file's root. Every element below the root, at any depth, becomes one
 * entry whose value is all its text joined together. LoadXMLNodesFromText does the same for each
 * direct child of the root, giving one map per child.
 */
using System.Collections.Generic;
using System.IO;
using System.Linq;
using System.Text;
using System.Xml.Linq;

public class XMLManager
{
   private static string _loadLocalFile(string path)
   {
      string result = null;

      if (!string.IsNullOrEmpty(path) && File.Exists(path))
      {
         using (FileStream fs = File.OpenRead(path))
         {
            byte[] buffer = new byte[fs.Length];
            fs.Read(buffer, 0, buffer.Length);
            result = Encoding.UTF8.GetString(buffer);
         }
      }
      return result;
   }

   public static Dictionary<string, object> LoadXMLData(string pathToFileWithName)
   {
      var xml = XDocument.Load(pathToFileWithName);
      var xDescendants = xml.Root.DescendantNodes().OfType<XElement>();
      var dict = new Dictionary<string, object>();
      foreach (XElement xDescendant in xDescendants)
      {
         // Nested elements give entries at every level, so <a><b>1</b></a> yields a="1" and b="1".
         // Dictionary.Add throws if two elements share a name.
         dict.Add(xDescendant.Name.ToString(), xDescendant.Value);
      }
      return dict;
   }

   public static Dictionary<string, object> LoadXMLDatafFromText(string text)
   {
      var xml = XDocument.Parse(text);
      var xDescendants = xml.Root.DescendantNodes().OfType<XElement>();
      var dict = new Dictionary<string, object>();
      foreach (XElement xDescendant in xDescendants)
      {
         dict.Add(xDescendant.Name.ToString(), xDescendant.Value);
      }
      return dict;
   }

   public static List<Dictionary<string, object>> LoadXMLNodesFromText(string text) {
      var xml = XDocument.Parse(text);
      var rootElement = xml.Root;
      var descendants = new List<Dictionary<string, object>>();
      // Each direct child of the root gets its own map, so the same element names can repeat
      // across children without clashing.
      foreach (var element in rootElement.Elements()) {
         var nodes = element.DescendantNodes().OfType<XElement>();
         var dict = new Dictionary<string, object>();
         foreach (var node in nodes) {
            dict.Add(node.Name.ToString(), node.Value);
         }
         descendants.Add(dict);
      }
      return descendants;
   }

   public static bool SaveDataToXML(string pathToFileWithName,
      Dictionary<string, object> data)
   {
      var xml = XDocument.Load(pathToFileWithName);
      // The file must already exist. RemoveAll clears attributes as well as children and keeps
      // only the root's name.
      xml.Root.RemoveAll();
      foreach (var v in data)
      {
         xml.Root.Add(new XElement(v.Key, v.Value));
      }
      xml.Save(pathToFileWithName);
      // Always true when it returns; load or save failures come out as exceptions instead.
      return true;
   }
}
