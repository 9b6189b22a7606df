/*
 * Defines shop catalog data. A box carries a display name, description, icon, one purchasable item
 * and a price list, and a wrapper holds all boxes. Items are typed and carry named long
 * parameters. The ItemDescription subclasses list, per item type, which parameter names that type
 * expects. Every data class implements IDataStruct and encodes its fields in a fixed order. Price
 * extends PlayerResources by putting an id before the amounts.
 */
using System;
using System.Linq;
using Shared.BinarySerializer;

namespace Shared.Meta
{
	public class Purchases
	{
		#region Description

		public struct ParamDescription
		{
			public string Name;
			public ItemParam.Type Type;

			public ParamDescription(string name, ItemParam.Type type)
			{
				Name = name;
				Type = type;
			}
		}

		/// <summary>
		/// Registers the hero, rune and rune-set descriptions in that order; the resources
		/// description is not in this array.
		/// </summary>
		public static readonly ItemDescription[] ItemDescriptions = new ItemDescription[]
			{
				new PurchaseHeroItemDescription(),
				new PurchaseRuneItemDescription(),
				new PurchaseRuneSetItemDescription()
			};

		/// <summary>
		/// Type and Params are set only by subclass constructors, so each subclass fixes its item
		/// type and its expected parameter names.
		/// </summary>
		public abstract class ItemDescription
		{
			protected ItemDescription() { }

			public Item.Type Type { get; protected set; }
			public ParamDescription[] Params { get; protected set; }
		}

		public class PurchaseHeroItemDescription : ItemDescription
		{
			public const Item.Type TYPE = Item.Type.PurchaseHero;
			public const string HERO_ID = "HeroID";

			public PurchaseHeroItemDescription()
			{
				Type = Item.Type.PurchaseHero;
				Params = new ParamDescription[]
				         {
					         new ParamDescription(HERO_ID, ItemParam.Type.Long)
				         };
			}
		}

		/// <summary>
		/// A rune purchase names both the hero and the rune, each stored as a Long parameter.
		/// </summary>
		public class PurchaseRuneItemDescription : ItemDescription
		{
			public const Item.Type TYPE = Item.Type.PurchaseRune;
			public const string HERO_ID = "HeroID";
			public const string RUNE_ID = "RuneID";

			public PurchaseRuneItemDescription()
			{
				Type = Item.Type.PurchaseRune;
				Params = new ParamDescription[]
				         {
					         new ParamDescription(HERO_ID, ItemParam.Type.Long),
					         new ParamDescription(RUNE_ID, ItemParam.Type.Long)
				         };
			}
		}

		public class PurchaseRuneSetItemDescription : ItemDescription
		{
			public const Item.Type TYPE = Item.Type.PurchaseRuneSet;
			public const string HERO_ID = "HeroID";

			public PurchaseRuneSetItemDescription()
			{
				Type = Item.Type.PurchaseRuneSet;
				Params = new ParamDescription[]
				         {
					         new ParamDescription(HERO_ID, ItemParam.Type.Long)
				         };
			}
		}

		/// <summary>
		/// Describes each of the four amounts as a Long parameter, with names that match the fields
		/// of PlayerResources.
		/// </summary>
		public class PurchaseResourcesItemDescription : ItemDescription
		{
			public const Item.Type TYPE = Item.Type.PurchaseResources;
			public const string GEMS = "Gems";
			public const string COINS = "Coins";
			public const string UNCOM = "Uncom";
			public const string RARE = "Rare";

			public PurchaseResourcesItemDescription()
			{
				Type = Item.Type.PurchaseResources;
				Params = new ParamDescription[]
				         {
					         new ParamDescription(GEMS, ItemParam.Type.Long),
					         new ParamDescription(COINS, ItemParam.Type.Long),
					         new ParamDescription(UNCOM, ItemParam.Type.Long),
					         new ParamDescription(RARE, ItemParam.Type.Long)
				         };
			}
		}

		#endregion
		#region ItemParam

		public class ItemParam : IDataStruct
		{
			/// <summary>
			/// Long is the only parameter type, so every value lives in LongValue.
			/// </summary>
			public enum Type : byte
			{
				Long = 0
			}

			private string _name;
			private Type _type;
			private long _longValue;

			public ItemParam() { }

			public string Name
			{
				get { return _name; }
				set { _name = value; }
			}

			public Type ParamType
			{
				get { return _type; }
				set { _type = value; }
			}

			public long LongValue
			{
				get { return _longValue; }
				set { _longValue = value; }
			}

			/// <summary>
			/// Converts the stored long with Convert.ChangeType; for example, LongValue 7 read as
			/// As&lt;int&gt;() gives 7. A value outside T's range makes ChangeType throw
			/// OverflowException rather than return defaultValue, which is only returned for a type
			/// not handled by the switch.
			/// </summary>
			public T As<T>(T defaultValue = default(T)) where T : struct
			{
				switch(_type)
				{
				case Type.Long:
					return (T)Convert.ChangeType(LongValue, typeof(T));
				}
				return defaultValue;
			}

			public bool Serialize(IBinarySerializer dst)
			{
				dst.Add(ref _name);

				// The enum goes through a byte local because the serializer takes a ref; assigning
				// the local back keeps any value the serializer stored in it, so the method serves
				// both directions.
				var type = (byte)_type;
				dst.Add(ref type);
				_type = (Type)type;

				dst.Add(ref _longValue);

				return true;
			}
		}

		#endregion
		#region Item

		public class Item : IDataStruct
		{
			public enum Type : byte
			{
				Undefined = 0,

				PurchaseHero = 1,
				PurchaseRune = 2,
				PurchaseRuneSet = 3,
				PurchaseResources = 4,

				Max
			}

			private long _id;
			private ItemParam[] _params;

			public Item() { }

			public Item(long id, Type itemType, ItemParam[] itemParams)
			{
				Id = id;
				ItemType = itemType;
				ItemParams = itemParams;
			}

			public long Id
			{
				get { return _id; }
				private set { _id = value; }
			}

			public Type ItemType { get; private set; }

			public ItemParam[] ItemParams
			{
				get { return _params; }
				private set { _params = value; }
			}

			/// <summary>
			/// Matches the parameter name exactly. A missing name gives default(T), such as 0. Two
			/// parameters with the same name make SingleOrDefault throw InvalidOperationException,
			/// and a null params array makes it throw ArgumentNullException.
			/// </summary>
			public T ParamAs<T>(string name) where T : struct
			{
				var param = _params.SingleOrDefault(p => p.Name == name);
				if (param == null)
					return default(T);

				return param.As<T>();
			}

			/// <summary>
			/// The encoded order is type byte, id, then the parameter array. ItemType is an
			/// auto-property, so, as in ItemParam, it is passed through a local and assigned back.
			/// </summary>
			public bool Serialize(IBinarySerializer dst)
			{
				byte type = (byte)ItemType;
				dst.Add(ref type);
				ItemType = (Type)type;

				dst.Add(ref _id);
				dst.Add<ItemParam>(ref _params);
				return true;
			}
		}

		#endregion
		#region Price

		public class Price : PlayerResources, IDataStruct
		{
			private long _id;

			public Price() { }

			public Price(long id, int gems, int coins, int uncom, int rare)
				: base(gems, coins, uncom, rare)
			{
				_id = id;
			}

			public long Id
			{
				get { return _id; }
				private set { _id = value; }
			}

			/// <summary>
			/// The id is written before the four resource amounts that the base class serializes.
			/// </summary>
			public override bool Serialize(IBinarySerializer dst)
			{
				dst.Add(ref _id);
				if (!base.Serialize(dst))
					return false;
				return true;
			}
		}

		#endregion
		#region Box

		public class Box : IDataStruct
		{
			private long _id;
			private string _name;
			private string _description;
			private string _icon;

			private Item _item;
			private Price[] _prices;

			public Box() { }

			public Box(long id, string name, string description, string icon, Item item, Price[] prices)
			{
				_id = id;
				_name = name;
				_description = description;
				_icon = icon;
				Item = item;
				Prices = prices;
			}

			public long Id
			{
				get { return _id; }
				private set { _id = value; }
			}

			public string Name
			{
				get { return _name; }
				private set { _name = value; }
			}

			public string Description
			{
				get { return _description; }
				private set { _description = value; }
			}

			public string Icon
			{
				get { return _icon; }
				private set { _icon = value; }
			}

			public Item Item
			{
				get { return _item; }
				private set { _item = value; }
			}

			public Price[] Prices
			{
				get { return _prices; }
				private set { _prices = value; }
			}

            #region IDataStruct Members

			/// <summary>
			/// This order defines the encoded layout: id, name, description, icon, the nested item,
			/// then the price array.
			/// </summary>
			public bool Serialize(IBinarySerializer dst)
			{
                dst.Add(ref _id);
				dst.Add(ref _name);
				dst.Add(ref _description);
				dst.Add(ref _icon);
				dst.Add<Item>(ref _item);
				dst.Add<Price>(ref _prices);
				return true;
			}

            #endregion
        }

		#endregion
		#region AllBoxes

		public class AllBoxes : IDataStruct
		{
			private Box[] _boxes;

			public AllBoxes() { }

			public AllBoxes(Box[] boxes)
			{
				_boxes = boxes;
			}

			public Box[] Boxes
			{
				get { return _boxes; }
				set { _boxes = value; }
			}

            #region IDataStruct Members

			public bool Serialize(IBinarySerializer dst)
			{
				// Encodes only the box array; each box encodes its own item and prices.
				dst.Add<Box>(ref _boxes);
				return true;
			}

            #endregion
        }

		#endregion
	}
}
