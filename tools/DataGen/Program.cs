/*
 * Generates the data a battle loads in one run: unit descriptions split into a hero file and a
 * non-hero file, ability resource and algorithm blobs, summoner powers, missions, three lane maps
 * and AI templates. BuildUnits registers every ability through one Abilities instance. As a side
 * effect, that instance's two Sections stores collect deduplicated records, so both ability blobs
 * can only be written after the units are built. Binary files go through WriteBlob, which
 * serializes a BlobData header and, for the ability blobs, appends the concatenated section
 * records. Map and AI data are assembled as StorageFolder trees and turned into XML by ToXml.
 */
using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using System.Xml.Linq;
using Geom2d;
using Shared;
using Shared.Battle;
using Shared.BinarySerializer;

// Builds the data files a battle loads, through the project's own data classes and serializers,
// into 001_Client/Assets/LogicResources/Runtime (or the folder given).
class Gen : Trusted
{
	/// <summary>
	/// Default output folder under the Unity data path. Main replaces it with args[0] before any
	/// path is built, so every file below follows the override.
	/// </summary>
	static string Root = UnityEngine.Application.dataPath + "/LogicResources/Runtime";

	static void Main(string[] args)
	{
		if (args.Length > 0) Root = args[0];
		// File.WriteAllBytes and XDocument.Save do not create folders, so each target folder is
		// made first. Logic/Blobs and Data come into being as parents of these nested paths, and
		// folders that already exist are left as they are.
		Directory.CreateDirectory(Path.Combine(Root, "Data/MapData"));
		Directory.CreateDirectory(Path.Combine(Root, "Data/Ai"));
		Directory.CreateDirectory(Path.Combine(Root, "Logic/Blobs/Descriptions/Units"));

		var abilities = new Abilities();
		// Besides returning the unit descriptions, BuildUnits fills the sections and record lists
		// of abilities as it registers each ability by name.
		var units = BuildUnits(abilities);

		// Heroes and all other units (creeps, tower, base) go to separate files from the same
		// list; the missions point at Descriptions.bytes. Neither container carries sections, so
		// the descriptor table is empty and WriteBlob writes the header alone.
		WriteBlob(Path.Combine(Root, "Logic/Blobs/Descriptions/Units/HeroDescriptions.bytes"),
			new UnitDescriptionsContainer { Units = units.Where(u => u.UnitClassType == UnitClassType.Hero).ToArray() }, new DataTypeDesc[0]);
		WriteBlob(Path.Combine(Root, "Logic/Blobs/Descriptions/Units/Descriptions.bytes"),
			new UnitDescriptionsContainer { Units = units.Where(u => u.UnitClassType != UnitClassType.Hero).ToArray() }, new DataTypeDesc[0]);

		// Must follow BuildUnits: these two calls write whatever records the Ability calls have
		// gathered by this point.
		abilities.WriteResources(Path.Combine(Root, "Logic/Blobs/resources.bytes"));
		abilities.WriteAlgorithms(Path.Combine(Root, "Logic/Blobs/algorithms.bytes"));

		// Ids 1 and 2 and these tags equal the ids and names BuildUnits gives the SP_Heal and
		// SP_Flash abilities, which it registers first.
		WriteBlob(Path.Combine(Root, "Data/SummonersPower.bytes"), new SummonersPowerDataContainer
		{
			Data = new[]
			{
				new SummonersPowerData { Id = 1, Tag = "SP_Heal", Name = "Heal", Description = "Restores health.", Enabled = true, AccountLevel = 1 },
				new SummonersPowerData { Id = 2, Tag = "SP_Flash", Name = "Flash", Description = "Blinks a short way.", Enabled = true, AccountLevel = 1 },
			}
		}, new DataTypeDesc[0]);

		WriteBlob(Path.Combine(Root, "Data/MissionsData.bytes"), Missions(), new DataTypeDesc[0]);

		// The three maps differ only by Map3x3's two flags. The 3x3 has enemy heroes and ends when
		// a base falls, the PvE mission is a scenario won on a timer, and the polygon has neither.
		WriteStorage(Path.Combine(Root, "Data/MapData/BattleScene_3x3.xml"), Map3x3(true, false));
		WriteStorage(Path.Combine(Root, "Data/MapData/BattleScene_PVE_1.xml"), Map3x3(false, true));
		WriteStorage(Path.Combine(Root, "Data/MapData/BattleScene_BalancePolygon.xml"), Map3x3(false, false));
		WriteStorage(Path.Combine(Root, "Data/Ai/AiTemplates.xml"), AiTemplates());
	}

	// ---------------------------------------------------------------- blobs

	static void WriteBlob<T>(string path, T container, DataTypeDesc[] desc, byte[] sections = null) where T : IDataStruct
	{
		// The header is the container plus the descriptor table. When sections are given, every
		// StartDataPos still counts from the start of the section data at this point.
		var blob = new BlobData<T> { Container = container, DataDesc = desc };
		var head = new DataStreamWriter();
		blob.Serialize(head);
		// Worked case: if the header serializes to 40 bytes and Build gave two types the start
		// positions 0 and 12, they become 40 and 52, which are absolute offsets in the file.
		int headerSize = head.size;
		// The first serialization only measures the header. Because the positions are themselves
		// part of the header, they are shifted by its size and the header is serialized again.
		// This changes the descriptor objects in place, so one desc array must not be passed twice
		// with sections.
		if (sections != null)
		{
			foreach (var d in desc) d.StartDataPos += headerSize;
			head = new DataStreamWriter();
			blob.Serialize(head);
		}
		// Sections follow the header directly, with no padding or length prefix; readers find them
		// only through the descriptors.
		var bytes = head.GetByteData();
		if (sections != null)
			bytes = bytes.Concat(sections).ToArray();
		File.WriteAllBytes(path, bytes);
		Console.WriteLine("{0}: {1} bytes", path, bytes.Length);
	}

	/// <summary>
	/// Records of the static and resource data, by data type; each type's records go into one
	/// section after the header.
	/// </summary>
	class Sections
	{
		/// <summary>
		/// Keyed by data type id. The sorted dictionary makes Build lay the types out in ascending
		/// id order, whatever order Add saw them in. Each list holds one type's serialized records,
		/// and a record's id is its index plus one.
		/// </summary>
		readonly SortedDictionary<int, List<byte[]>> mRecords = new SortedDictionary<int, List<byte[]>>();

		/// <summary>
		/// Adds the record and returns its 1-based data id within its type; a record equal to
		/// one already added gets that one's id.
		/// </summary>
		public int Add(int dataTypeId, IDataStruct record)
		{
			List<byte[]> list;
			if (!mRecords.TryGetValue(dataTypeId, out list))
				mRecords[dataTypeId] = list = new List<byte[]>();
			var w = new DataStreamWriter();
			record.Serialize(w);
			var bytes = w.GetByteData();
			// Deduplication compares serialized bytes, so two objects that serialize alike share
			// one id; a float resource of 0 requested many times is stored once and hands back the
			// same id. The scan is linear, so each Add costs more as records of that type
			// accumulate.
			int same = list.FindIndex(r => r.SequenceEqual(bytes));
			if (same >= 0)
				return same + 1;
			// A new record's id is the list length after adding it: the first record of a type
			// gets 1, the second gets 2.
			list.Add(bytes);
			return list.Count;
		}

		public DataTypeDesc[] Build(out byte[] data)
		{
			var descs = new List<DataTypeDesc>();
			var all = new List<byte>();
			foreach (var pair in mRecords)
			{
				// StartDataPos is the type's offset within the concatenated data returned through
				// data, not within the file; WriteBlob adds the header size later.
				var desc = new DataTypeDesc { DataTypeId = pair.Key, DataCount = pair.Value.Count, StartDataPos = all.Count };
				var records = new List<DataRecord>();
				// Record positions count from the start of their own type's block. Worked case:
				// type 1 with records of 5 and 7 bytes and type 2 with one of 3 bytes give type 1
				// start 0, records (0,5) and (5,7), size 12. Type 2 gets start 12, record (0,3),
				// size 3, and data is 15 bytes.
				int pos = 0;
				foreach (var r in pair.Value)
				{
					records.Add(new DataRecord { pos = pos, size = r.Length });
					all.AddRange(r);
					pos += r.Length;
				}
				desc.DataSize = pos;
				desc.refDataPos = records.ToArray();
				descs.Add(desc);
			}
			data = all.ToArray();
			return descs.ToArray();
		}
	}

	// ---------------------------------------------------------------- abilities

	static T Blank<T>() where T : class
	{
		// Each class used with Blank needs a public constructor that takes the serializer
		// argument. The constraint only asks for a reference type, so a missing constructor makes
		// Activator throw at run time.
		return (T)Activator.CreateInstance(typeof(T), new object[] { VoidSerializer.Instance });
	}

	/// <summary>
	/// Registers abilities by name and turns each one into two kinds of records: resource data
	/// (cooldown, targeting) in Resources and the algorithm tree in Algorithms. Every nested value
	/// is itself a record whose id is stored in its parent. Because each parent is added only after
	/// its fields are built, children always reach a section before the parent that refers to them.
	/// </summary>
	class Abilities
	{
		public readonly Sections Resources = new Sections();
		public readonly Sections Algorithms = new Sections();
		/// <summary>
		/// Index records written into the blob headers, one per distinct ability name, in order of
		/// registration.
		/// </summary>
		readonly List<AbilityResourceRecord> mResourceRecords = new List<AbilityResourceRecord>();
		readonly List<AbilityAlgorithmRecord> mAlgorithmRecords = new List<AbilityAlgorithmRecord>();
		/// <summary>
		/// Maps an ability name to its 1-based id; Count + 1 on first sight hands out ids in call
		/// order.
		/// </summary>
		readonly Dictionary<string, int> mIds = new Dictionary<string, int>();

		ResourceID Float(float value)
		{
			var d = Blank<FloatRuneResourceData>();
			d.BaseValue = value;
			// The resource id pairs the data type the record was filed under with its id within
			// that type, so the number given to ResourceID and to Add must match (1 here, 2, 4 and
			// 5 below).
			return new ResourceID(1, Resources.Add(1, d));
		}

		ResourceID Seconds(float value)
		{
			var d = Blank<DeltaTimeRuneResourceData>();
			d.BaseValue = DeltaTime.FromSeconds(value);
			return new ResourceID(2, Resources.Add(2, d));
		}

		ResourceID IntValue(int value)
		{
			var d = Blank<IntRuneResourceData>();
			d.BaseValue = value;
			return new ResourceID(4, Resources.Add(4, d));
		}

		ResourceID Bool(bool value)
		{
			var d = Blank<BoolRuneResourceData>();
			d.BaseValue = value;
			return new ResourceID(5, Resources.Add(5, d));
		}

		/// <summary>
		/// An ability by name: its cooldown, whom it targets and how far, its flags, and what it
		/// does to its target (hp taken, or given back when it is cast on the caster).
		/// </summary>
		public int Ability(string name, float cooldown, float range, UnitSide side, bool attack, int hp, AreaOfEffectType area = AreaOfEffectType.SingleTarget, float radius = 0)
		{
			int id;
			// A name already registered returns its first id and ignores every other argument;
			// this is how creeps of both colours share one attack.
			if (mIds.TryGetValue(name, out id))
				return id;
			// Traced through BuildUnits: SP_Heal gets 1 and SP_Flash 2. Each hero then takes six
			// ids (Avenger 3 to 8, Psycho 33 to 38), the two creep attacks get 39 and 40, Tower_1
			// gets 41 and Base_1 gets 42.
			id = mIds.Count + 1;
			mIds[name] = id;

			var res = Blank<AbilityResData>();
			res.Cooldown = Seconds(cooldown);
			res.CISMR = Bool(false);
			// Flag value 1 marks an attack. The same value goes into the algorithm record and into
			// the algorithm's own Flags.
			res.Flags = attack ? 1u : 0u;
			// Range sets the attack, auto-cast, unit and main-axis sizes alike, and radius sets
			// both the area radius and the secondary axis, so one pair of numbers drives every
			// geometric size.
			res.TargetSelector = new TargetSelectorResData
			{
				UIData = new TargetSelectorUIResData { CircleAOERotationSpeed = Float(0) },
				GeomData = new TargetSelectorGeomResData
				{
					AreaOfEffectType = area,
					AreaOfTargetRadius = Float(radius),
					AttackRange = Float(range),
					MainAxisSize = Float(range),
					SecondaryAxisSize = Float(radius),
					SectorAngle = Float(90),
					RadialOffset = Float(0),
				},
				UnitData = new TargetSelectorUnitResData
				{
					ClassMask = UnitClassValue.UnitMask,
					Side = side,
					Targetible = true,
					Priorities = new[] { new UnitClassValue(UnitClassType.Hero), new UnitClassValue(UnitClassType.Minion), new UnitClassValue(UnitClassType.Tower) },
					AutoCastRange = Float(range),
					Range = Float(range),
					HealthWeight = IntValue(1),
					RangeWeight = IntValue(1),
				},
			};
			// Filed as type 9, after all the Float, Bool, IntValue and Seconds records it refers
			// to.
			var resId = new ResourceID(9, Resources.Add(9, res));

			mResourceRecords.Add(new AbilityResourceRecord
			{
				Id = id, Name = name, ResId = resId,
				UsedResourceIds = new ushort[0], UsedGuiResourceIds = new ushort[0], RegistraredSummonIds = new short[0],
			});
			// The algorithm tree is built only now, after the resource side. Its root id and an
			// empty context go into a record that carries the same ability id as the resource
			// record.
			mAlgorithmRecords.Add(new AbilityAlgorithmRecord
			{
				Id = id, Name = name, Flags = res.Flags, AlgId = Algorithm(name, cooldown, range, side, attack, hp, area, radius), ContextId = Context(None, None),
			});
			return id;
		}

		// ------------------------------------------------------------ algorithms
		//
		// What the trusted side builds a cast from: the ability (its timings and constants), one
		// macroaction that creates a dispatch at the hit moment, the dispatch that finds the
		// target(s), and on each target a status whose impact changes hp by the ability's
		// constant. Dynamic data are found by their place in each context: an ability's context
		// holds the primal target (0) and the caster (1); a dispatch's context takes copies of
		// those, then its own current position and current target, then its trajectory; a
		// status's context holds its target, its life time, then its hp change.

		static readonly AlgorithmID[] None = new AlgorithmID[0];
		/// <summary>
		/// Counter behind the ids Fat hands out. It starts at 0, so the first fat algorithm gets 1,
		/// and it is never reset, so ids stay unique across all abilities of the run.
		/// </summary>
		int mFatIds;

		AlgorithmID Alg(int typeCode, int dataType, StaticData data)
		{
			// The data type id picks the section the record goes into, and the type code travels
			// beside the returned id. Each helper below keeps its own fixed pair; float runes, for
			// example, are filed under type 1, like the float resources.
			return new AlgorithmID(typeCode, Algorithms.Add(dataType, data));
		}

		AlgorithmID RuneBool(bool value)
		{
			var d = Blank<BoolRuneStaticData>();
			d.BaseValue = value;
			return Alg(101, 5, d);
		}

		AlgorithmID RuneByte(byte value)
		{
			var d = Blank<ByteRuneStaticData>();
			d.BaseValue = value;
			return Alg(102, 3, d);
		}

		AlgorithmID RuneSeconds(float value)
		{
			var d = Blank<DeltaTimeRuneStaticData>();
			d.BaseValue = DeltaTime.FromSeconds(value);
			return Alg(103, 2, d);
		}

		AlgorithmID RuneFloat(float value)
		{
			var d = Blank<FloatRuneStaticData>();
			d.BaseValue = value;
			return Alg(104, 1, d);
		}

		AlgorithmID RuneInt(int value)
		{
			var d = Blank<IntRuneStaticData>();
			d.BaseValue = value;
			return Alg(105, 4, d);
		}

		AlgorithmID True()
		{
			// Added on every call, but predicate records that serialize alike share one id through
			// Sections.Add.
			return Alg(89, 85, Blank<PredicateSData>());
		}

		AlgorithmID Context(AlgorithmID[] fromParent, AlgorithmID[] own)
		{
			// Parent-context entries are copied in first and own entries follow, which fixes the
			// indices used below. In SingleTarget the one copy is 0, the current position and
			// target are 1 and 2, and the point trajectory is 3.
			var d = Blank<FatAlgorithmContextSData>();
			d.ContextDDataProvidersParentContext = fromParent;
			d.ContextDDataProvidersCurrentContext = own;
			return Alg(34, 41, d);
		}

		AlgorithmID CopyOfParents(int dataId)
		{
			var d = Blank<DDataCopySData>();
			d.DataStreamId = dataId;
			return Alg(26, 35, d);
		}

		AlgorithmID PointAt(int targetId)
		{
			// A trajectory at a fixed position, taken from the geometry at targetId of its
			// context, with a life of 0 s. Dispatches and the blink use it as their trajectory.
			var d = Blank<PointTrajectoryDDataSourceSData>();
			d.GeomProviderId = targetId;
			d.LifeTime = RuneSeconds(0);
			d.FixedPosition = true;
			return Alg(21, 28, d);
		}

		T Fat<T>(string name) where T : FatAlgorithmSData
		{
			// Fills the fields every fat algorithm needs: its name, a fresh id and no custom
			// slots. Callers set the rest before filing it with Alg.
			var d = Blank<T>();
			d.Name = name;
			d.Id = ID<IFatAlgorithmSData>.DeserializeFrom(++mFatIds);
			d.CustomSlots = new SlotSData[0];
			return d;
		}

		AlgorithmID Create(int typeCode, AlgorithmID fat, AlgorithmID context)
		{
			// Wraps a fat algorithm and the context it runs in into a create action under an
			// always-true predicate. The callers below pass type code 13 for statuses and 14 for
			// dispatches.
			var d = Blank<ActionsSData.CreateFatAlgorithmSData>();
			d.Predicate = True();
			d.FatAlgorithm = fat;
			d.FatAlgorithmContext = context;
			return Alg(typeCode, 21, d);
		}

		/// <summary>
		/// Creates, on the unit at targetId of the creating context, a status that changes its
		/// hp once by the ability's constant 0: taken, or given when heal.
		/// </summary>
		AlgorithmID HpStatus(string name, int targetId, bool heal)
		{
			var source = Blank<HPChangeByConstantsDDataSourceSData>();
			// Reads the ability's constant 0 (the HP constant that Algorithm puts first in
			// ConstantsList) as the physical part of the change; IsPositive turns damage into
			// healing.
			source.PhysicalPartConstId = 0;
			source.MagicalPartConstId = -1;
			source.IsPositive = heal;
			var change = Blank<ChangeHPSData>();
			// 2 is the source's place in the status context: target 0, life time 1, then this
			// status's only own entry.
			change.ChangeHpDataSource = 2;
			change.ChangeType = ChangeHPType.Direct;
			var holder = Blank<InstantaneousImpactHolderSData>();
			holder.Impact = Alg(68, 66, change);
			// A one-time impact with zero period on a status with zero Ttl, so the hp change is
			// applied once.
			holder.OneTime = true;
			holder.Period = RuneSeconds(0);
			var status = Fat<BaseStatusSData>(name);
			status.TargetDData = targetId;
			status.SharedStatusId = -1;
			status.Ttl = RuneSeconds(0);
			status.TtlSourceId = -1;
			status.PredicatesAndImpactsHolders = new[] { new AlgorithmIdsPair { First = True(), Second = Alg(77, 61, holder) } };
			status.FxActions = new FxActionData[0];
			status.UIActions = new UIActionData[0];
			status.MaxStackCount = RuneByte(0);
			return Create(13, Alg(108, 92, status), Context(None, new[] { Alg(28, 25, source) }));
		}

		AlgorithmID OnTarget(AlgorithmID action)
		{
			var d = Blank<ActionSetsSData.TDispatchMacroactionSData>();
			d.Actions = new[] { action };
			return Alg(8, 16, d);
		}

		/// <summary>
		/// A dispatch that hits the primal target's unit at once.
		/// </summary>
		AlgorithmID SingleTarget(string name, bool heal)
		{
			var d = Fat<InstantaneousFixedTargetTDispatchSData>(name);
			// With one copied entry, 3 is the PointAt trajectory and 2 is the current target the
			// status is put on; TargetDDataId 0 is the copied primal target.
			d.TrajectoryProviderId = 3;
			d.DispatchFxActions = new DispatchFxActionData[0];
			d.ActionList = new[] { OnTarget(HpStatus(name, 2, heal)) };
			d.TargetDDataId = 0;
			return Create(14, Alg(112, 98, d), Context(new[] { CopyOfParents(0) }, new[] { PointAt(0) }));
		}

		/// <summary>
		/// A dispatch that hits at once every enemy of the caster in a circle at the primal
		/// target, or in a box from it along its direction.
		/// </summary>
		AlgorithmID Area(string name, AreaOfEffectType area, float range, float radius)
		{
			AlgorithmID geom;
			if (area == AreaOfEffectType.CircleAOE)
			{
				// The circle is centred on the point trajectory with no offset. The box below has
				// no offset or rotation and takes range and radius as its width and height.
				var circle = Blank<CircleGeomPredicateSData>();
				circle.TrajectoryProviderId = 4;
				circle.Dx = RuneFloat(0);
				circle.Dy = RuneFloat(0);
				circle.Radius = RuneFloat(radius);
				geom = Alg(83, 77, circle);
			}
			else
			{
				var box = Blank<RectGeomPredicateSData>();
				box.TrajectoryProviderId = 4;
				box.Dx = RuneFloat(0);
				box.Dy = RuneFloat(0);
				box.Rotation = RuneFloat(0);
				box.Width = RuneFloat(range);
				box.Height = RuneFloat(radius);
				geom = Alg(85, 79, box);
			}
			// Keeps only units that pass this check between the copied caster (1) and the current
			// target (3).
			var enemy = Blank<Predicate2SData>();
			enemy.DataSource = 1;
			enemy.DataSource2 = 3;
			var d = Fat<InstantaneousMultiTargetTDispatchSData>(name);
			// Copying both the primal target and the caster moves the own entries one place later
			// than in SingleTarget: the current target is 3 and the point trajectory 4.
			d.TrajectoryProviderId = 4;
			d.DispatchFxActions = new DispatchFxActionData[0];
			d.ActionList = new[] { OnTarget(HpStatus(name, 3, false)) };
			d.PriorityPredicates = new[] { Alg(98, 84, enemy) };
			d.GeomPredicate = geom;
			d.MaxUnitsCount = RuneInt(-1);
			d.TargetsDistanceSort = DistanceSortType.Ignore;
			return Create(14, Alg(113, 97, d), Context(new[] { CopyOfParents(0), CopyOfParents(1) }, new[] { PointAt(0) }));
		}

		/// <summary>
		/// Creates on the caster (1 of the creating context) a status that blinks him the range
		/// along the primal target's direction. Its context takes a copy of the primal target,
		/// then holds its target and life time, a point trajectory at the primal target (whose
		/// tangent is that direction) and the line from the caster along it that the move takes.
		/// </summary>
		AlgorithmID Blink(string name, float range)
		{
			// The line starts from entry 0 and takes its direction from trajectory 3, the point at
			// the primal target; its length is the ability's range.
			var line = Blank<TranslatedTrajectoryDDataSourceSData>();
			line.TrajectoryProviderId = 3;
			line.StartUniversalTargetProviderId = 0;
			line.FixedStartPosition = true;
			line.Angle = RuneFloat(0);
			line.Length = RuneFloat(range);
			line.Velocity = RuneFloat(1000);
			line.StartOffset = RuneSeconds(0);
			var status = Fat<MoveStatusSData>(name);
			status.MoveType = UnitMoveType.TeleportBlink;
			// Entry 4 is the line, which the move follows. TargetDData 1 names the caster in the
			// creating ability context, and the status lives 0.1 s.
			status.TrajectoryProviderId = 4;
			status.TargetDData = 1;
			status.SharedStatusId = -1;
			status.Ttl = RuneSeconds(0.1f);
			status.TtlSourceId = -1;
			status.PredicatesAndImpactsHolders = new AlgorithmIdsPair[0];
			status.FxActions = new FxActionData[0];
			status.UIActions = new UIActionData[0];
			status.MaxStackCount = RuneByte(0);
			return Create(13, Alg(109, 93, status), Context(new[] { CopyOfParents(0) }, new[] { PointAt(0), Alg(23, 31, line) }));
		}

		AlgorithmID Algorithm(string name, float cooldown, float range, UnitSide side, bool attack, int hp, AreaOfEffectType area, float radius)
		{
			AlgorithmID hit;
			// Choosing the hit: SP_Flash (Self, Direction) blinks and SP_Heal (Self, single
			// target) heals the caster. The default attacks of heroes, creeps, tower and base
			// (Enemy, single target) hit one unit, and each hero area slot (Enemy, Direction or
			// CircleAOE) hits an area. Any other side with an area also falls to Area.
			if (side == UnitSide.Self && area != AreaOfEffectType.SingleTarget)
				hit = Blink(name, range);
			else if (side == UnitSide.Self)
				hit = HpStatus(name, 1, true);
			else if (area == AreaOfEffectType.SingleTarget)
				hit = SingleTarget(name, false);
			else
				hit = Area(name, area, range, radius);

			var macro = Blank<ActionSetsSData.AbilityMacroactionSData>();
			macro.Actions = new[] { hit };
			macro.RunCount = RuneInt(1);
			macro.Predicate = True();
			// The hit runs once and starts 0.3 s into the cast, inside the 0.4 s cast duration and
			// 0.5 s life time set below.
			macro.StartOffset = RuneSeconds(0.3f);
			macro.Period = RuneSeconds(0);

			// The only constant, so it is the constant 0 that HpStatus reads; its value is the hp
			// argument, such as 50 for a hero's first default strike.
			var constant = Blank<BaseConstantSData>();
			constant.Value = RuneFloat(hp);
			constant.Name = "HP";

			var d = Fat<BasicRangeAbilitySData>(name);
			d.ActionList = new[] { Alg(4, 13, macro) };
			d.ConstantsList = new[] { Alg(18, 26, constant) };
			d.Variables = new int[0];
			d.VariableNames = new string[0];
			// Only self-cast abilities skip turning toward the target.
			d.RotateToTarget = RuneBool(side != UnitSide.Self);
			d.CoolDown = RuneSeconds(cooldown);
			// 7 and 8 are the ids of Attack and Cast in the animation names that WriteResources
			// writes.
			d.CastAnimation = (byte)(attack ? 7 : 8);
			d.CastDuration = RuneSeconds(0.4f);
			d.LifeTime = RuneSeconds(0.5f);
			d.FxActions = new FxActionData[0];
			d.Flags = attack ? 1u : 0u;
			d.Functions = new CompiledFunctionData[0];
			d.AttackRange = RuneFloat(range);
			// The whole tree is filed last, after every record it refers to.
			return Alg(1, 10, d);
		}

		public void WriteResources(string path)
		{
			// The ability records carry the ids Ability handed out; the animation names pair ids
			// with the clip names the cast animations above point to.
			var container = new ResourcesDataDesc
			{
				ResourceNames = new ResourceNameRecord[0],
				GuiResourceNames = new ResourceNameRecord[0],
				AnimNames = new[]
				{
					new AnimationNameRecord { Id = 1, Name = "Idle" },
					new AnimationNameRecord { Id = 2, Name = "Run" },
					new AnimationNameRecord { Id = 3, Name = "Death" },
					new AnimationNameRecord { Id = 4, Name = "Stun" },
					new AnimationNameRecord { Id = 5, Name = "Death2" },
					new AnimationNameRecord { Id = 6, Name = "Revive" },
					new AnimationNameRecord { Id = 7, Name = "Attack" },
					new AnimationNameRecord { Id = 8, Name = "Cast" },
				},
				Abilities = mResourceRecords.ToArray(),
			};
			byte[] data;
			// Build runs after all abilities are registered; WriteBlob then shifts the descriptors
			// past the header and appends the record bytes.
			var desc = Resources.Build(out data);
			WriteBlob(path, container, desc, data);
		}

		public void WriteAlgorithms(string path)
		{
			byte[] data;
			var desc = Algorithms.Build(out data);
			WriteBlob(path, new AlgorythmsDataDesc { Abilities = mAlgorithmRecords.ToArray() }, desc, data);
		}
	}

	// ---------------------------------------------------------------- units

	static readonly string[] Heroes = { "Avenger", "Captain", "Demolisher", "Gunsmith", "Mercenary", "Psycho" };

	static IntGrowParameter Int(int baseValue, int level, int team)
	{
		// A growth parameter: a base value with per-level and per-team growth. Float below
		// defaults both growths to 0.
		return new IntGrowParameter { BaseValue = baseValue, LevelGrowth = level, TeamGrowth = team };
	}

	static FloatGrowParameter Float(float baseValue, float level = 0, float team = 0)
	{
		return new FloatGrowParameter { BaseValue = baseValue, LevelGrowth = level, TeamGrowth = team };
	}

	static UnitDescriptionData Unit(short id, string name, UnitClassType classType, AbilitySlotData[] slots, int health, float damage, float size, float speed, float sight, UnitRuneItem[] runes, string model)
	{
		// One default skin. Its battle and lobby models share the path, and all five icon kinds
		// point at Icons/ plus the unit name.
		var skin = new UnitSkinData(0, "Default");
		skin.SetData(UnitSkinDataKind.Model, model);
		skin.SetData(UnitSkinDataKind.LobbyModel, model);
		foreach (UnitSkinDataKind kind in new[] { UnitSkinDataKind.Icon64x64, UnitSkinDataKind.Icon116x116, UnitSkinDataKind.Icon220x220, UnitSkinDataKind.IconLobbyLarge, UnitSkinDataKind.IconFullPortrait })
			skin.SetData(kind, "Icons/" + name);
		// Class decides several values. Heroes get a role from their id (1 + id % 3, so ids 1 to 6
		// give 2, 3, 1, 2, 3, 1), 200 death exp, a 10 s revive, 80 health growth per level and 2
		// regeneration. Other units get 40 exp, no revive and 20 per level; only Tower-class units
		// get 100 team growth. DisplayName turns Blue_Melee_Creep into Blue Melee Creep.
		return new UnitDescriptionData
		{
			DescriptionId = id,
			Name = name,
			DisplayName = name.Replace('_', ' '),
			UnitClassType = classType,
			CharacterRole = classType == UnitClassType.Hero ? (CharacterRole)(1 + id % 3) : CharacterRole.Undefined,
			Abilities = new AbilitySetData(slots),
			UnitLogicSize = size,
			VisibilityRadius = sight,
			BaseDeathExp = classType == UnitClassType.Hero ? 200 : 40,
			ReviveTimeout = DeltaTime.FromSeconds(classType == UnitClassType.Hero ? 10 : 0),
			Health = Int(health, classType == UnitClassType.Hero ? 80 : 20, classType == UnitClassType.Tower ? 100 : 0),
			HealthRegenerationBase = classType == UnitClassType.Hero ? 2 : 0,
			MagicResistance = Float(20, 1),
			Armor = Float(20, 1),
			AttackDamage = Float(damage, 4),
			ArmorPenetration = Float(0),
			CriticalStrikeChanceBase = 0.05f,
			CriticalStrikeDamageBase = 2,
			AttackSpeedBase = 1,
			LifeStealBase = 0,
			SpeedBase = speed,
			AbilityPower = Float(0, 5),
			MagicPenetration = Float(0),
			SpellVampBase = 0,
			UnitRunes = new UnitRunesData(runes),
			FolderName = name,
			BackgroundColor = new UnityEngine.Color32(40, 40, 60, 255),
			ForegroundColor = new UnityEngine.Color32(230, 230, 230, 255),
			mSkinData = new UnitSkinSetData(new[] { skin }),
			mEquipment = new Equipment { Items = new EquipmentItemData[0] },
		};
	}

	static AbilitySlotData Slot(int slotTypeId, bool combo, float globalCooldown, params AbilitySlotItemData[] items)
	{
		// Every slot is Active. Its overview header and text start empty, and AreaSlot or
		// BuildUnits fill them in.
		return new AbilitySlotData(AbilitySlotType.Active, slotTypeId, combo, DeltaTime.FromSeconds(globalCooldown), items, "", "");
	}

	/// <summary>
	/// A hero's ability slot of one area ability, with the name and the line (what it does) the lobby's
	/// ability popup and hero info's abilities tab show.
	/// </summary>
	static AbilitySlotData AreaSlot(Abilities a, string hero, int slotTypeId, string header, float cooldown, float range, int hp, AreaOfEffectType area, float radius)
	{
		// The ability is named by hero and slot number, such as Avenger_2, so each hero's area
		// abilities are registered separately even with equal numbers.
		string ability = hero + "_" + slotTypeId;
		var slot = Slot(slotTypeId, false, 0, Item(a.Ability(ability, cooldown, range, UnitSide.Enemy, false, hp, area, radius), ability));
		slot.OverviewHeader = header;
		// The Direction text leaves out the radius ({0}). For Avenger's slot 2, the text reads:
		// Hits every enemy in a circle of 3 m up to 6 m away for 110 damage. Cooldown 12 s.
		slot.Overview = string.Format(area == AreaOfEffectType.Direction ? "Hits every enemy on a line {1} m ahead for {2} damage. Cooldown {3} s."
			: "Hits every enemy in a circle of {0} m up to {1} m away for {2} damage. Cooldown {3} s.", radius, range, hp, cooldown);
		return slot;
	}

	// The names of each hero's three abilities, in the order of Heroes.
	static readonly string[][] AbilityNames =
	{
		new[] { "Piercing Lunge", "Shockwave", "Reckoning" },
		new[] { "Cutlass Sweep", "Broadside", "Full Salvo" },
		new[] { "Battering Charge", "Ground Slam", "Demolition" },
		new[] { "Piercing Round", "Scatter Shell", "Barrage" },
		new[] { "Blade Rush", "Caltrops", "Contract Kill" },
		new[] { "Frenzy", "Shriek", "Meltdown" },
	};

	static AbilitySlotItemData Item(int abilityId, string name, float activeTimeout = 0)
	{
		// activeTimeout is given in seconds; only the default strikes of the hero combo slot set
		// it (2 s).
		return new AbilitySlotItemData(abilityId, name, DeltaTime.FromSeconds(activeTimeout));
	}

	static List<UnitDescriptionData> BuildUnits(Abilities a)
	{
		var units = new List<UnitDescriptionData>();
		// Registered before any unit so that they get ids 1 and 2.
		a.Ability("SP_Heal", 60, 0, UnitSide.Self, false, 150);
		a.Ability("SP_Flash", 60, 6, UnitSide.Self, false, 0, AreaOfEffectType.Direction);
		var runeColors = new[] { new UnityEngine.Color32(200, 60, 60, 255), new UnityEngine.Color32(60, 200, 60, 255), new UnityEngine.Color32(60, 60, 200, 255) };
		for (int i = 0; i < Heroes.Length; i++)
		{
			string h = Heroes[i];
			// Even-indexed heroes (Avenger, Demolisher, Mercenary) get a 2.5 m range; the others
			// get 6 m.
			float range = i % 2 == 0 ? 2.5f : 6f;
			// Slot 0 is the combo of three default strikes (50, 60 and 80 hp, 0.8 s cooldown, 0.4
			// s global cooldown). Slots 1 to 3 are area abilities named from the row of
			// AbilityNames at the hero's index.
			var slots = new[]
			{
				Slot(0, true, 0.4f,
					Item(a.Ability(h + "_Default", 0.8f, range, UnitSide.Enemy, true, 50), h + "_Default", 2),
					Item(a.Ability(h + "_Default2", 0.8f, range, UnitSide.Enemy, true, 60), h + "_Default2", 2),
					Item(a.Ability(h + "_Default3", 0.8f, range, UnitSide.Enemy, true, 80), h + "_Default3", 2)),
				AreaSlot(a, h, 1, AbilityNames[i][0], 8, 7, 90, AreaOfEffectType.Direction, 1.5f),
				AreaSlot(a, h, 2, AbilityNames[i][1], 12, 6, 110, AreaOfEffectType.CircleAOE, 3),
				AreaSlot(a, h, 3, AbilityNames[i][2], 40, 8, 200, AreaOfEffectType.CircleAOE, 4),
			};
			slots[0].OverviewHeader = "Attack";
			slots[0].Overview = string.Format("Strikes an enemy within {0} m for 50 damage; the next strikes within 2 s deal 60, then 80.", range);
			// Three rune levels of four runes (order 1 to 4 in its level), as the hero info's rune tree reads them;
			// the first level comes with the hero.
			var runes = Enumerable.Range(0, 12).Select(r => new UnitRuneItem(h + "_Rune_" + (r + 1), h + " rune " + (r / 4 + 1) + "." + (r % 4 + 1), "",
				(byte)(r / 4 + 1), (byte)(r % 4 + 1), runeColors[r / 4], true, r < 4, Guid.Empty)).ToArray();
			// Each hero gets id i + 1 (Avenger 1 to Psycho 6), 600 health, 50 damage, speed 5 and
			// sight 12. Among its runes, r = 5 becomes Avenger_Rune_6: level 2, order 2, the
			// second colour, and not given at start, since only r < 4 are.
			units.Add(Unit((short)(i + 1), h, UnitClassType.Hero, slots, 600, 50, 0.6f, 5, 12, runes, "Heroes/" + h + "/" + h));
		}

		// Ids 101 to 104 follow this order. Map3x3 gives team 1 the blue pair (101, 102) and team
		// 2 the red pair (103, 104).
		string[] creeps = { "Blue_Melee_Creep", "Blue_Range_Creep", "Red_Melee_Creep", "Red_Range_Creep" };
		for (int i = 0; i < creeps.Length; i++)
		{
			// Ranged creeps get 5 m range, 25 damage and 300 health; melee creeps get 1.5 m, 18
			// damage and 450 health. Both colours share the two attacks registered by name.
			bool ranged = creeps[i].Contains("Range");
			var attack = a.Ability(ranged ? "Creep_Range_Default" : "Creep_Melee_Default", 1.2f, ranged ? 5 : 1.5f, UnitSide.Enemy, true, ranged ? 25 : 18);
			units.Add(Unit((short)(101 + i), creeps[i], UnitClassType.Minion, new[] { Slot(0, false, 0, Item(attack, ranged ? "Creep_Range_Default" : "Creep_Melee_Default")) },
				ranged ? 300 : 450, ranged ? 25 : 18, 0.5f, 4, 8, new UnitRuneItem[0], "Creeps/" + creeps[i]));
		}

		var tower = a.Ability("Tower_1", 1.5f, 8, UnitSide.Enemy, true, 120);
		// Tower and base are both of the Tower class, so both land in Descriptions.bytes; each
		// fills two slots with the same ability id.
		units.Add(Unit(201, "Tower_1", UnitClassType.Tower, new[] { Slot(0, false, 0, Item(tower, "Tower_1")), Slot(1, false, 0, Item(tower, "Tower_1")) },
			2500, 120, 1.5f, 0, 10, new UnitRuneItem[0], "Buildings/Tower_1"));
		var baseAttack = a.Ability("Base_1", 1.5f, 8, UnitSide.Enemy, true, 150);
		units.Add(Unit(301, "Base_1", UnitClassType.Tower, new[] { Slot(0, false, 0, Item(baseAttack, "Base_1")), Slot(1, false, 0, Item(baseAttack, "Base_1")) },
			4000, 150, 2.5f, 0, 10, new UnitRuneItem[0], "Buildings/Base_1"));
		return units;
	}

	// ---------------------------------------------------------------- missions

	static MissionsData Missions()
	{
		// All three missions load the non-hero description file, and their map paths match the
		// files Main writes under Data/MapData.
		var pvp = new MissionInfo
		{
			Name = "BattleScene_3x3", DisplayName = "Three on three", ArenaID = 1,
			PathToVisualScene = "Assets/Scenes/BattleScene_3x3.unity",
			PathToMapData = "Assets/LogicResources/Runtime/Data/MapData/BattleScene_3x3.xml",
			PathToUnitDescription = "Assets/LogicResources/Runtime/Logic/Blobs/Descriptions/Units/Descriptions.bytes",
		};
		var pve = new MissionInfo
		{
			Name = "BattleScene_PVE_1", DisplayName = "Hold the line", ArenaID = 2,
			PathToVisualScene = "Assets/Scenes/BattleScene_PVE_1.unity",
			PathToMapData = "Assets/LogicResources/Runtime/Data/MapData/BattleScene_PVE_1.xml",
			PathToUnitDescription = "Assets/LogicResources/Runtime/Logic/Blobs/Descriptions/Units/Descriptions.bytes",
		};
		var polygon = new MissionInfo
		{
			Name = "BattleScene_BalancePolygon", DisplayName = "Designer polygon", ArenaID = 5,
			PathToVisualScene = "Assets/Scenes/BattleScene_BalancePolygon.unity",
			PathToMapData = "Assets/LogicResources/Runtime/Data/MapData/BattleScene_BalancePolygon.xml",
			PathToUnitDescription = "Assets/LogicResources/Runtime/Logic/Blobs/Descriptions/Units/Descriptions.bytes",
		};
		var pvpChapter = new ChapterInfo { Name = "PvP", Description = "Battles against players", Type = Shared.Meta.BattleType.SyncPVP, Uid = "pvp", MissionsInfo = new[] { pvp }, DependencyOnActs = new string[0] };
		var pveChapter = new ChapterInfo { Name = "Act 1", Description = "The first missions", Type = Shared.Meta.BattleType.PvE, Uid = "act1", MissionsInfo = new[] { pve }, DependencyOnActs = new string[0] };
		// The designer polygon is opened by the developers' home screen button (by its scene), not from a
		// menu's list of a battle type: its chapter has none.
		var designChapter = new ChapterInfo { Name = "Polygon", Description = "The designers' test battle", Type = 0, Uid = "polygon", MissionsInfo = new[] { polygon }, DependencyOnActs = new string[0] };
		// A single Normal difficulty lists all three chapters.
		return new MissionsData
		{
			ChaptersInfo = new[] { pvpChapter, pveChapter, designChapter },
			DifficultiesList = new[]
			{
				new MissionsDifficultyInfo { Level = Shared.Meta.DifficultyLevel.Normal, ChaptersInfoList = new[] { pvpChapter, pveChapter, designChapter } },
			},
		};
	}

	// ---------------------------------------------------------------- map

	static StorageFolder Folder(string name, params StorageItem[] items)
	{
		var f = new StorageFolder(name);
		// Items keep the order given, and repeated names (such as the Level entries of
		// TeamProgress) stay separate entries.
		foreach (var i in items) f.AddItem(i);
		return f;
	}

	static StorageFolder SpawnPoint(int id, SpawnPointType type, int team, Vector position, Vector[] wayPoints, UnitSpawnData[] spawnData,
		float startDelay = 0, float waveDelay = 0, float spawnDelay = 0)
	{
		// Writes the fields in a fixed order, then the way points and one Unit folder per preset.
		// The two flags, the level-up timeout and the level limit are always false or 0.
		var f = Folder("SpawnPoint",
			new StorageInt("ID", id),
			new StorageInt("SpawnPointType", (int)type),
			new StorageInt("Team", team),
			SerializationUtils.SerializeVector("Position", position));
		var wp = new StorageFolder("WayPoints");
		for (int i = 0; i < wayPoints.Length; i++)
			wp.AddItem(SerializationUtils.SerializeVector("Point", wayPoints[i]));
		f.AddItem(wp);
		var sd = new StorageFolder("SpawnData");
		foreach (var d in spawnData)
		{
			var unit = new StorageFolder("Unit");
			d.Serialize(unit);
			sd.AddItem(unit);
		}
		f.AddItem(sd);
		f.AddItem(new StorageFloat("StartDelay", startDelay));
		f.AddItem(new StorageFloat("WaveDelay", waveDelay));
		f.AddItem(new StorageFloat("SpawnDelay", spawnDelay));
		f.AddItem(new StorageBool("UseWaveDelayRespawnTime", false));
		f.AddItem(new StorageBool("SpawnAllUnitsInSomePlace", false));
		f.AddItem(new StorageFloat("LevelupTimeout", 0));
		f.AddItem(new StorageInt("LevelLimit", 0));
		return f;
	}

	static UnitSpawnData Preset(int team, short descriptionId, Vector offset, float viewAngle, StrategyType strategy, string tag, int count = 1)
	{
		// PlayerRole takes the team with 0 as its second value. Triggers match units by the tag;
		// the PVPBattleEnd trigger of team 2, for example, targets Base_2.
		var d = new UnitSpawnData(offset, viewAngle);
		d.UnitsCount = count;
		d.UnitPreset.PlayerRole = new BattleTopology.PlayerRole(team, 0);
		d.UnitPreset.UnitDescriptionID = descriptionId;
		d.UnitPreset.StrategyType = strategy;
		d.UnitPreset.Tag = tag;
		return d;
	}

	static StorageFolder NavMesh(float radius)
	{
		// Three convex parts along the lane, shrunk by the radius from the field's border
		// (x -50..50, y -12..12): the two bases and the middle.
		float l = -50 + radius, r = 50 - radius, b = -12 + radius, t = 12 - radius;
		// Worked with radius 0.5: l = -49.5, r = 49.5, b = -11.5 and t = 11.5. The parts then run
		// from x -49.5 to -20, -20 to 20 and 20 to 49.5, each spanning y -11.5 to 11.5; radius 1
		// shrinks them by another half metre.
		float[] xs = { l, -20, 20, r };
		var nodes = new StorageFolder("Nodes");
		for (int i = 0; i < 3; i++)
		{
			// Corners go bottom-left, bottom-right, top-right, top-left, counter-clockwise with y
			// up; neighbouring parts share the edge at x -20 or 20.
			var points = Folder("Points",
				SerializationUtils.SerializeVector("Point", new Vector(xs[i], b)),
				SerializationUtils.SerializeVector("Point", new Vector(xs[i + 1], b)),
				SerializationUtils.SerializeVector("Point", new Vector(xs[i + 1], t)),
				SerializationUtils.SerializeVector("Point", new Vector(xs[i], t)));
			nodes.AddItem(Folder("Node", new StorageInt("AreaID", i + 1), new StorageInt("AreaType", 0), points));
		}
		return Folder("Graph", new StorageFloat("Radius", radius), nodes);
	}

	/// <summary>
	/// The lane: each team's base, tower and creeps, the player's heroes, and the other team's when
	/// enemyHeroes. A scenario map (the PvE mission) is won after a minute; any other ends when a base
	/// falls (the 3x3 and the designer polygon, where the player's team meets the lane alone).
	/// </summary>
	static StorageFolder Map3x3(bool enemyHeroes, bool scenario)
	{
		var spawners = new StorageFolder(MapDataBehaviourConstants.SPAWNERS_FOLDER_NAME);
		// Spawn point ids run on across both teams. With enemy heroes, team 1 has 1 to 6 (three
		// hero points, base, tower, creeps) and team 2 has 7 to 12; without them, team 2 has only
		// base 7, tower 8 and creeps 9.
		int id = 1;
		for (int team = 1; team <= 2; team++)
		{
			// Team 1 sits at negative x facing 0 degrees, and team 2 is mirrored at positive x
			// facing 180.
			float side = team == 1 ? -1 : 1;
			float facing = team == 1 ? 0 : 180;
			// Team 2 gets no hero points when enemyHeroes is false; team 1 always has three.
			int heroPoints = !enemyHeroes && team == 2 ? 0 : 3;
			for (int p = 0; p < heroPoints; p++)
			{
				var presets = new UnitSpawnData[3];
				// Each hero point holds three presets 1.5 m apart across the lane (y -1.5, 0 and
				// 1.5), around points at x ±44 and y -4, 0 and 4.
				for (int h = 0; h < 3; h++)
					presets[h] = Preset(team, 0, new Vector(0, (h - 1) * 1.5f), facing, StrategyType.AiStrategyNormal, "Hero");
				spawners.AddItem(SpawnPoint(id++, SpawnPointType.Hero, team, new Vector(side * 44, (p - 1) * 4), new Vector[0], presets));
			}
			// The base stands at x ±47 with description 301 and the tower at ±25 with 201. Their
			// tags, Base_1 or Base_2 and Tower_1 or Tower_2, carry the team number.
			spawners.AddItem(SpawnPoint(id++, SpawnPointType.SingleUnit, team, new Vector(side * 47, 0), new Vector[0],
				new[] { Preset(team, 301, Vector.Zero, facing, StrategyType.Tower, "Base_" + team) }));
			spawners.AddItem(SpawnPoint(id++, SpawnPointType.SingleUnit, team, new Vector(side * 25, 0), new Vector[0],
				new[] { Preset(team, 201, Vector.Zero, facing, StrategyType.Tower, "Tower_" + team) }));
			short melee = (short)(team == 1 ? 101 : 103), ranged = (short)(team == 1 ? 102 : 104);
			// Creeps spawn at ±40. The way points for team 1 are (-20,0), (20,0) and (47,0),
			// ending at the enemy base, and team 2's are mirrored. Each wave has two melee creeps
			// and one ranged creep set 1.5 along x toward the enemy, with start delay 10, wave
			// delay 30 and spawn delay 0.5.
			spawners.AddItem(SpawnPoint(id++, SpawnPointType.Regular, team, new Vector(side * 40, 0),
				new[] { new Vector(side * 20, 0), new Vector(-side * 20, 0), new Vector(-side * 47, 0) },
				new[]
				{
					Preset(team, melee, Vector.Zero, facing, StrategyType.Creep, "Creep", 2),
					Preset(team, ranged, new Vector(-side * 1.5f, 0), facing, StrategyType.Creep, "Creep"),
				}, 10, 30, 0.5f));
		}

		var root = new StorageFolder(MapDataBehaviourConstants.MAPDATA_FOLDER_NAME);
		root.AddItem(spawners);
		root.AddItem(new StorageInt("FogOfWar", 0));
		root.AddItem(Folder("Camera", new StorageFloat("Alpha", 40), new StorageFloat("Beta", 270), new StorageFloat("Distance", 20), new StorageFloat("FOV", 26.9f)));
		root.AddItem(Folder("MissionConstants",
			new StorageFloat("AssistanceRadiusToGiveExp", 12),
			new StorageFloat("AssistanceTimeToKill", 10),
			new StorageFloat("IndirectAssistanceTimeToKill", 5),
			new StorageFloat("HeroKillBallanceCoefficient", 0.1f),
			new StorageFloat("TimedExperienceTimeout", 10),
			new StorageInt("TimedExperienceValue", 5),
			new StorageFloat("AiActivationStartBatlleTime", 5),
			new StorageFloat("AiActivationDisconnectTime", 10),
			new StorageFloat("PlayersCheckPeriod", 5),
			new StorageFloat("PlayersInactivityPeriod", 60),
			new StorageFloat("ShortDPSCounter", 3),
			new StorageFloat("LongDPSCounter", 10),
			Folder("TeamProgress", new StorageInt("Level", 0), new StorageInt("Level", 200), new StorageInt("Level", 500), new StorageInt("Level", 1000)),
			Folder("SerialKilling", new StorageFloat("Coefficient", 1), new StorageFloat("Coefficient", 0.8f), new StorageFloat("Coefficient", 0.6f)),
			Folder("DistancePriorityWeightTable",
				Folder("Point", new StorageFloat("X", 0), new StorageFloat("Y", 1)),
				Folder("Point", new StorageFloat("X", 10), new StorageFloat("Y", 0.2f))),
			Folder("HealthPriorityWeightTable",
				Folder("Point", new StorageFloat("X", 0), new StorageFloat("Y", 1)),
				Folder("Point", new StorageFloat("X", 1), new StorageFloat("Y", 0.5f)))));
		root.AddItem(Folder("RespawnCoefficients",
			new StorageFloat("PrimaryRespawnTime", 5),
			new StorageFloat("TeamProgressCoefficient", 2),
			new StorageFloat("MidGameStartTime", 300),
			new StorageFloat("BaseRespawnTimeCoefficient", 1),
			new StorageFloat("CMCoefficient", 0.01f),
			new StorageFloat("EndingRespawnTime", 30)));
		root.AddItem(Folder("SpawnPointsGraph"));
		// One navigation mesh per unit radius, 0.5 and 1.0.
		root.AddItem(Folder("NavMeshes", NavMesh(0.5f), NavMesh(1.0f)));
		if (scenario)
		{
			// The player holds out for a minute: then the mission is won. A dialogue opens the
			// mission a second in, and a side quest counts the creeps the player's hero slays (a
			// death of a unit tagged Creep by a unit tagged Hero, counted by the third trigger).
			root.AddItem(Folder(MapDataBehaviourConstants.TRIGGERS_FOLDER_NAME,
				Folder("Trigger",
					new StorageInt("Type", (int)PVETriggerType.Timer),
					new StorageInt("ID", 1),
					new StorageBool("RunOnce", true),
					new StorageFloat(ScenarioTriggerTimerConstants.ACTIVATION_TIME, 60),
					Folder("Actions",
						Folder("Action", new StorageInt("Type", (int)PVEActionType.LogMessage), new StorageFloat("TimeOffset", 0), new StorageString("MessageText", "The line held")),
						Folder("Action", new StorageInt("Type", (int)PVEActionType.EndBattle), new StorageFloat("TimeOffset", 0), new StorageInt(ScenarioActionEndBattleConstants.RESULT, (int)EndBattleResult.Win)))),
				Folder("Trigger",
					new StorageInt("Type", (int)PVETriggerType.Timer),
					new StorageInt("ID", 2),
					new StorageBool("RunOnce", true),
					new StorageFloat(ScenarioTriggerTimerConstants.ACTIVATION_TIME, 1),
					Folder("Actions",
						Folder("Action", new StorageInt("Type", (int)PVEActionType.ShowDialog), new StorageFloat("TimeOffset", 0), new StorageString("ID", "Intro"),
							Folder("Items",
								Folder("Item", new StorageBool("ControlledUnit", false), new StorageString("Character", "Commander"),
									new StorageString("Text", "They are coming. Hold the line for a minute."), new StorageInt("Align", (int)PVEImageAlign.Left)),
								Folder("Item", new StorageBool("ControlledUnit", true),
									new StorageString("Text", "Let them come."), new StorageInt("Align", (int)PVEImageAlign.Right)))))),
				Folder("Trigger",
					new StorageInt("Type", (int)PVETriggerType.UnitDeath),
					new StorageInt("ID", 3),
					new StorageBool("RunOnce", false),
					new StorageDouble("Cooldown", 0),
					new StorageBinary("TargetUnitTagFunction", System.Text.Encoding.UTF8.GetBytes("Creep")),
					Folder(ScenarioTriggerConstants.GetFunctionFolder("TargetUnitTagFunction"), new StorageString("Tag", "Creep")),
					new StorageBinary("KillerUnitTagFunction", System.Text.Encoding.UTF8.GetBytes("Hero")),
					Folder(ScenarioTriggerConstants.GetFunctionFolder("KillerUnitTagFunction"), new StorageString("Tag", "Hero")))));
			// The quest's single Done condition needs a count of 3.
			root.AddItem(Folder("Quests",
				Folder("Quest",
					new StorageString("Name", "Slayer"),
					new StorageInt("ID", 1),
					new StorageInt("Stars", 1),
					new StorageString("ProgressMessage", "Slay creeps with your hero"),
					new StorageInt("MainCondID", 1),
					Folder("Done",
						Folder("Condition", new StorageString("Name", "Creeps slain"), new StorageInt("Id", 1), new StorageInt("Count", 3), new StorageInt("TriggerId", 2))))));
		}
		else
		{
			// A destroyed base ends the battle: the other team wins. A trigger becomes active
			// only with an action, so each logs the fall.
			var triggers = new StorageFolder(MapDataBehaviourConstants.TRIGGERS_FOLDER_NAME);
			// One trigger per team. Its id equals the team number, and its target tag is the tag
			// Map3x3 gives that team's base preset.
			for (int team = 1; team <= 2; team++)
				triggers.AddItem(Folder("Trigger",
					new StorageInt("Type", (int)PVETriggerType.PVPBattleEnd),
					new StorageInt("ID", team),
					new StorageBool("RunOnce", true),
					new StorageString("TargetUnitTag", "Base_" + team),
					Folder("Actions",
						Folder("Action", new StorageInt("Type", (int)PVEActionType.LogMessage), new StorageFloat("TimeOffset", 0), new StorageString("MessageText", "Base_" + team + " destroyed")))));
			root.AddItem(triggers);
		}
		return root;
	}

	// ---------------------------------------------------------------- AI templates

	static StorageFolder AiTemplates()
	{
		// One template per hero, with ids 1 to 6 in the order of Heroes and names like
		// Avenger_PveCompany, each serialized into its own template folder.
		var root = new StorageFolder(AiTemplateDescData.FN_TEMPLATE_LIST);
		int id = 1;
		foreach (var h in Heroes)
		{
			var t = new AiTemplateDescData
			{
				templateId = id++,
				templateType = AiTemplateDescData.TemplateType.Template,
				triggerSetId = 0,
				name = h + "_PveCompany",
				patronTag = "",
				folowRange = 6,
				canAttack = true,
				atttackSlotId = 0,
				agroRange = 8,
				agroRangeBase = 8,
				moveRange = 20,
				receiveSOSRange = 10,
				agroTime = 5000,
				agroDpsDelay = 1000,
				movementType = AiTemplateDescData.MovementType.Stand,
				loopedWp = false,
				useTargetPriorities = false,
			};
			var f = new StorageFolder(AiTemplateDescData.FN_TEMPLATE);
			t.Serialize(f);
			root.AddItem(f);
		}
		return root;
	}

	// ---------------------------------------------------------------- storage XML

	static XElement ToXml(StorageItem item)
	{
		// Folders become folder elements with a name attribute and hold their children in order.
		// Every leaf becomes an element named after its storage type, with name and value
		// attributes; any type not listed is written as string.
		string kind;
		if (item is StorageFolder)
		{
			// A folder without a name gets an empty name attribute.
			var e = new XElement("folder", new XAttribute("name", item.Name ?? ""));
			foreach (var child in ((StorageFolder)item).Items)
				e.Add(ToXml(child));
			return e;
		}
		if (item is StorageInt) kind = "int";
		else if (item is StorageFloat) kind = "float";
		else if (item is StorageDouble) kind = "double";
		else if (item is StorageByte) kind = "byte";
		else if (item is StorageBool) kind = "bool";
		else if (item is StorageBinary) kind = "binary";
		else kind = "string";
		// asString gives the value's text, and a null result is written as an empty value.
		return new XElement(kind, new XAttribute("name", item.Name), new XAttribute("value", item.asString() ?? ""));
	}

	static void WriteStorage(string path, StorageFolder root)
	{
		// XDocument.Save replaces any file already at the path.
		var doc = new XDocument(ToXml(root));
		doc.Save(path);
		Console.WriteLine("{0}", path);
	}
}
