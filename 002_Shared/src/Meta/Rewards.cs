/*
 * Holds reward configuration as a tree of data classes, with read-only interfaces over them and an
 * XML-backed reader that builds the tree. Each data class serializes its fields through
 * IBinarySerializer in declaration order, so that order is the binary layout. XmlReader.Read loads
 * a StorageFolder from a supplied XDocument or from a file under a base path, then builds the PvP,
 * registration and PvE rewards from named subfolders. Each PvP topology reward is read from its
 * own folder and then takes any missing resources, hero experience or account experience from the
 * rewards declared directly under PvP. Absent folders mostly yield null parts rather than errors.
 */
using System.Collections.Generic;
using System.Linq;
using System.Xml;
using System.Xml.Linq;
using Shared.BinarySerializer;
using System.IO;

namespace Shared.Meta
{
  using UnityEngine;

  public static class Rewards
  {
    /// <summary>
    /// Id comes from the XML item's name and Value from its content; Serialize writes id before
    /// value.
    /// </summary>
    public class HeroExperience : IDataStruct, IHeroExperience
    {
      public short id;
      public int value;

      public HeroExperience() { }
      public bool Serialize(IBinarySerializer dst)
      {
        dst.Add(ref id);
        dst.Add(ref value);

        return true;
      }

      public short Id { get { return id; } }
      public int Value { get { return value; } }
    }

    /// <summary>
    /// A reward read by XmlReader always gets one of these, with Value 0 when the AccountExperience
    /// item is absent.
    /// </summary>
    public class AccountExperience : IDataStruct, IAccountExperience
    {
      public int value;

      public AccountExperience() { }
      public bool Serialize(IBinarySerializer dst)
      {
        dst.Add(ref value);

        return true;
      }

      public int Value { get { return value; } }
    }

    /// <summary>
    /// Any reference field can be null when its XML folder was missing or empty, so consumers must
    /// check before use.
    /// </summary>
    public class Reward : IDataStruct, IReward
    {
      public PlayerResources resources;
      public HeroExperience[] experiences;
      public AccountExperience accountExperience;
      public long purchaseBoxId;

      public IHeroExperience[] Experiences { get { return experiences; } }
      public PlayerResources Resources { get { return resources; } }
      /// <summary>
      /// Also null when the array is empty, because FirstOrDefault returns the default for a
      /// reference type.
      /// </summary>
      public IHeroExperience SingleExperience { get { return experiences == null ? null : experiences.FirstOrDefault(); } }
      public IAccountExperience AccountExperience { get { return accountExperience; } }
      public long PurchaseBoxId { get { return purchaseBoxId; } }

      public Reward() { }
      /// <summary>
      /// The order of these Add calls is the binary layout; reordering them makes existing
      /// serialized data land in the wrong fields.
      /// </summary>
      public bool Serialize(IBinarySerializer dst)
      {
        dst.Add(ref resources);
        dst.Add(ref experiences);
        dst.Add(ref accountExperience);
        dst.Add(ref purchaseBoxId);

        return true;
      }
    }

    /// <summary>
    /// Pairs the rewards read from the BaseReward and WinReward folders; either can be null when
    /// its folder is absent.
    /// </summary>
    public class FullReward : IDataStruct, IFullReward
    {
      public Reward baseReward;
      public Reward winReward;

      public IReward BaseReward { get { return baseReward; } }
      public IReward WinReward { get { return winReward; } }

      public FullReward() { }
      public bool Serialize(IBinarySerializer dst)
      {
        dst.Add(ref baseReward);
        dst.Add(ref winReward);

        return true;
      }
    }

    /// <summary>
    /// A topology is null when its 3x3 or 1x1 folder is absent under PvP.
    /// </summary>
    public class PvP : IDataStruct, IPvP
    {
      public FullReward topology_3x3;
      public FullReward topology_1x1;

      public IFullReward Topology_3x3 { get { return topology_3x3; } }
      public IFullReward Topology_1x1 { get { return topology_1x1; } }

      public PvP() { }
      public bool Serialize(IBinarySerializer dst)
      {
        dst.Add(ref topology_3x3);
        dst.Add(ref topology_1x1);

        return true;
      }
    }

    /// <summary>
    /// facebook stays null unless both the Registration and Facebook folders exist.
    /// </summary>
    public class Registration : IDataStruct, IRegistration
    {
      public PlayerResources facebook;

      public PlayerResources Facebook {  get { return facebook; } }

      public Registration() { }
      public bool Serialize(IBinarySerializer dst)
      {
        dst.Add(ref facebook);

        return true;
      }
    }

    /// <summary>
    /// As built by XmlReader, pvp is null without a PvP folder and pve is null without a PvE
    /// folder, but registration is never null.
    /// </summary>
    public class Descriptions : IDataStruct, IDescriptions
    {
      public PvP pvp;
      public FullReward pve;
      public Registration registration;

      public IPvP Pvp { get { return pvp; } }
      public IFullReward Pve { get { return pve; } }
      public IRegistration Registration { get { return registration; } }

      public Descriptions() { }
      public bool Serialize(IBinarySerializer dst)
      {
        dst.Add(ref pvp);
        dst.Add(ref pve);
        dst.Add(ref registration);

        return true;
      }
    }

    public interface IReader
    {
      IDescriptions Read();
    }

    public interface IHeroExperience
    {
      short Id { get; }
      int Value { get; }
    }

    public interface IAccountExperience
    {
      int Value { get; }
    }

    public interface IReward
    {
      PlayerResources Resources { get; }
      IHeroExperience[] Experiences { get; }
      IAccountExperience AccountExperience { get; }
      long PurchaseBoxId { get; }
    }

    public interface IFullReward
    {
      IReward BaseReward { get; }
      IReward WinReward { get; }
    }

    public interface IPvP
    {
      IFullReward Topology_3x3 { get; }
      IFullReward Topology_1x1 { get; }
    }

    public interface IRegistration
    {
      PlayerResources Facebook { get; }
    }

    public interface IDescriptions
    {
      IPvP Pvp { get; }
      IFullReward Pve { get; }
      IRegistration Registration { get; }
    }

    /// <summary>
    /// The constructor chosen sets the source: the XDocument one reads from memory, while the path
    /// one defers file access until Read.
    /// </summary>
    public class XmlReader : IReader
    {
      public const string DATA_SERVER_PATH = "Assets/LogicResources/Runtime/Data/Rewards.xml";

      private string _fileName;
      private XDocument _xDoc;

      public XmlReader(string basePath)
      {
        // Only resolves DATA_SERVER_PATH against basePath; nothing is loaded until Read.
        _fileName = Path.Combine(basePath, DATA_SERVER_PATH);
      }

      public XmlReader(XDocument xDoc)
      {
        _xDoc = xDoc;
      }

      /// <summary>
      /// Returns null when loading fails. An XDocument passed to the constructor takes precedence,
      /// and then _fileName is unset.
      /// </summary>
      public IDescriptions Read()
      {
        StorageFolder root = new StorageFolder();
        if (_xDoc != null)
        {
          if (!CStorageSerializer.loadFromXDoc(_xDoc, root, false))
          {
            return null;
          }
        }
        else if (!CStorageSerializer.loadFromFile(_fileName, root, false, true))
        {
          return null;
        }

        return _ReadDescriptions(root);
      }

      private Descriptions _ReadDescriptions(StorageFolder folder)
      {
        Descriptions desc = new Descriptions();
        desc.pvp = _ReadPvP(folder);
        desc.registration = _ReadRegistration(folder);

        // The PvE reward is used as read, without the fallback to shared rewards that PvP
        // topologies get.
        var pveFolder = folder.GetFolder("PvE");
        if (pveFolder != null)
        {
          desc.pve = _ReadFullReward(pveFolder);
        }

        return desc;
      }

      private PvP _ReadPvP(StorageFolder rootFolder)
      {
        var pvpFolder = rootFolder.GetFolder("PvP");
        if (pvpFolder == null)
        {
          return null;
        }

        PvP pvp = new PvP();

        // The rewards directly under PvP act as defaults for every topology and are not stored on
        // the PvP object themselves.
        FullReward baseReward = _ReadFullReward(pvpFolder);

        var t3X3Folder = pvpFolder.GetFolder("3x3");
        if (t3X3Folder != null)
        {
          // Example: if PvP/BaseReward has Resources with Coins 100 and 3x3/BaseReward has only
          // HeroExperience, the combined 3x3 base reward keeps the 3x3 experiences and takes the
          // resources with Coins 100.
          pvp.topology_3x3 = _CombineFullReward(baseReward, _ReadFullReward(t3X3Folder));
        }

        var t1X1Folder = pvpFolder.GetFolder("1x1");
        if (t1X1Folder != null)
        {
          pvp.topology_1x1 = _CombineFullReward(baseReward, _ReadFullReward(t1X1Folder));
        }

        return pvp;
      }

      /// <summary>
      /// Mutates derivedReward in place and returns it; its base part falls back only to the shared
      /// base part, and its win part only to the shared win part.
      /// </summary>
      private FullReward _CombineFullReward(FullReward baseReward, FullReward derivedReward)
      {
        if (derivedReward == null)
        {
          return baseReward;
        }

        derivedReward.baseReward = _CombineRewards(baseReward.baseReward, derivedReward.baseReward);
        derivedReward.winReward = _CombineRewards(baseReward.winReward, derivedReward.winReward);
        return derivedReward;
      }

      /// <summary>
      /// Fallback is per field: a field already set in derivedReward wins even if its values are
      /// zero, and purchaseBoxId is never taken from the base.
      /// </summary>
      private Reward _CombineRewards(Reward baseReward, Reward derivedReward)
      {
        if (derivedReward == null)
        {
          return baseReward;
        }

        if (baseReward == null)
        {
          return derivedReward;
        }

        if (derivedReward.resources == null)
        {
          derivedReward.resources = baseReward.resources;
        }

        if (derivedReward.experiences == null)
        {
          derivedReward.experiences = baseReward.experiences;
        }

        if (derivedReward.accountExperience == null)
        {
          derivedReward.accountExperience = baseReward.accountExperience;
        }

        return derivedReward;
      }

      private FullReward _ReadFullReward(StorageFolder rootFolder)
      {
        Reward baseReward = ReadReward(rootFolder, "BaseReward");
        Reward winReward = ReadReward(rootFolder, "WinReward");

        return new FullReward { baseReward = baseReward, winReward = winReward };
      }

      /// <summary>
      /// Public and static so any StorageFolder can be read. Returns null when the named subfolder
      /// is absent; otherwise each part is read from that subfolder.
      /// </summary>
      public static Reward ReadReward(StorageFolder rootFolder, string itemName)
      {
        StorageFolder rewardFolder = rootFolder.GetFolder(itemName);
        if (rewardFolder == null) { return null; }

        Reward reward = new Reward
        {
          resources = _ReadResources(rewardFolder),
          experiences = _ReadExperiences(rewardFolder),
          accountExperience = _ReadAccountExperience(rewardFolder),
          purchaseBoxId = _ReadPurchaseBoxId(rewardFolder),
        };

        return reward;
      }

      private static PlayerResources _ReadResources(StorageFolder rootFolder)
      {
        StorageFolder resources = rootFolder.GetFolder("Resources");
        if (resources == null) { return null; }

        // Each missing item counts as 0, so a Resources folder holding only Coins 5 produces 0, 5,
        // 0, 0 in the constructor arguments below.
        int rareCupcakes = resources.GetItemAsInt("Rare", 0);

        PlayerResources playerResources = new PlayerResources(
          resources.GetItemAsInt("Gems", 0),
          resources.GetItemAsInt("Coins", 0),
          resources.GetItemAsInt("Uncom", 0),
          rareCupcakes
        );

        return playerResources;
      }

      private static HeroExperience[] _ReadExperiences(StorageFolder rootFolder)
      {
        StorageFolder experiences = rootFolder.GetFolder("HeroExperience");
        // An empty folder also gives null, so the PvP combine treats it like a missing folder and
        // falls back to the shared experiences.
        if (experiences == null || experiences.Count == 0) { return null; }

        var experiencesList = new List<HeroExperience>(experiences.Items.Count);
        foreach (StorageItem item in experiences.Items)
        {
          // Each item name must parse as a short: an item named 12 with content 50 gives hero id
          // 12 and value 50, while a non-numeric name makes short.Parse throw and aborts Read.
          HeroExperience exp = new HeroExperience
          {
            id = short.Parse(item.Name),
            value = item.asInt(),
          };

          experiencesList.Add(exp);
        }

        return experiencesList.ToArray();
      }

      private static AccountExperience _ReadAccountExperience(StorageFolder rootFolder)
      {
        if (rootFolder == null) { return null; }

        AccountExperience exp = new AccountExperience
        {
          value = rootFolder.GetItemAsInt("AccountExperience", 0)
        };

        return exp;
      }

      private static long _ReadPurchaseBoxId(StorageFolder rootFolder)
      {
        if (rootFolder == null) { return 0; }

        // Read as a 64-bit value; 0 when the item is absent.
        long value = rootFolder.GetItemAsInt64("PurchaseBoxId", 0);
        return value;
      }

      /// <summary>
      /// Always returns an object, even when the Registration folder is missing.
      /// </summary>
      private static Registration _ReadRegistration(StorageFolder rootFolder)
      {
        Registration reg = new Registration();
        StorageFolder regFolder = rootFolder.GetFolder("Registration");
        if (regFolder != null)
        {
          StorageFolder fbFolder = regFolder.GetFolder("Facebook");
          if (fbFolder != null)
          {
            reg.facebook = _ReadResources(fbFolder);
          }
        }

        return reg;
      }
    }
  }
}
