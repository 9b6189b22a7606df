/*
 * Accumulates statistics on which resources battles need: unit models and effect or dispatch
 * prefabs. They are grouped by hero presence (a hero id plus how many of that hero took part) and
 * by a COMMON list that applies to every battle. Each RequirementsList maps a ResourceInfo to an
 * ExperimentSet of running sums, so means and spreads can be merged, padded, serialized and
 * queried without keeping raw samples. Append merges another instance and then calls Normalize to
 * pad lists to a shared test count. ReadFrom and WriteTo use a leading protocol byte, and
 * Enumerate turns the statistics into a per-resource estimate for a given set of heroes.
 * ResourcesUsageCollector hands out one ResourceSet per resource id, created lazily, and the small
 * provider and table classes feed it synthetic units for the unit test.
 */
using System;
using System.Collections.Generic;
using Shared.Pool;
using DBG;
using Shared;
using Shared.BinarySerializer;
using BattleCommonsContainer=System.Collections.Generic.Dictionary<string, object>;

namespace Shared.Battle
{
	public
	abstract partial class Common
	{
		#region Resource Requirements related data and structures

		public partial class ResourceRequirements
		{
			/// <summary>
			/// Merges every hero list and the common list of other into this instance, requirement
			/// by requirement. A resource already present has its experiment sums added; an unseen
			/// resource is stored as given. Normalize runs only after all appends, because
			/// FinishAppend uses the largest appended size recorded since the previous call.
			/// </summary>
			public
			void Append(ResourceRequirements other)
			{
				foreach (var kvp in other.mRequirements) {
					var list = kvp.Value;
					for (var i = 0; i != list.Count; ++i) {
						AddHeroRequirement(kvp.Key, list[i]);
					}
				}
				for (var e = 0; e != other.mCommonRequirements.Count; ++e) {
					AddCommonRequirement(other.mCommonRequirements[e]);
				}
				Normalize();
			}

			/// <summary>
			/// Creates the per-presence list on first use, so a presence only known to other gains
			/// an entry here.
			/// </summary>
			private
			void AddHeroRequirement(HeroPresence heroPresenceKey, Requirement req)
			{
				RequirementsList heroList;
				if (false == mRequirements.TryGetValue(heroPresenceKey, out heroList)) {
					heroList = new RequirementsList();
					mRequirements.Add(heroPresenceKey, heroList);
				}
				heroList.Append(req);
			}

			private
			void AddCommonRequirement(Requirement req)
			{
				mCommonRequirements.Append(req);
			}

			/// <summary>
			/// Closes the append batch on every list, including the common one, so that each list's
			/// TestsNumber and experiment sizes line up again.
			/// </summary>
			private
			void Normalize()
			{
				foreach(var kvp in mRequirements) {
					kvp.Value.FinishAppend();
				}
				mCommonRequirements.FinishAppend();
			}

			/// <summary>
			/// Re-derives the type and description id of every stored resource from its prefab
			/// name. This is needed after reading V_1 data, which carries only the prefab name.
			/// </summary>
			public
			void RestoreMissingData(Common.Descriptions unitDescriptions)
			{
				foreach (var res in mRequirements) {
					res.Value.RestoreMissingData(unitDescriptions);
				}
				mCommonRequirements.RestoreMissingData(unitDescriptions);
			}

			/* ResourceRequirements -> (HeroPresenceKey [HeroId#NumHeroes] -> ( NeededRes1 -> Frequency, NeededRes2 -> Frequency ))
			                            (COMMON [HeroId#NumHeroes]: a special case for minimum resources required by any battle)
			*/
			public
			IEnumerable<IResourcesUseCase> EnumerateData()
			{
				var results = new List<IResourcesUseCase>();
				foreach(var keyValuePair in mRequirements) {
					var key = keyValuePair.Key;
					var value = keyValuePair.Value;

					// The use case wraps the live RequirementsList rather than a snapshot, so
					// later appends show through it.
					results.Add(new ResourcesUseCase(key.HeroId, key.Count, value));
				}
				// sorting by hero name and heroes number:
				results.Sort((IResourcesUseCase l, IResourcesUseCase r) => (String.CompareOrdinal(l.HeroName + l.HeroesNumber, r.HeroName + r.HeroesNumber)));
				// Now, append common requirements
				results.Add(new ResourcesUseCase("COMMON", 0, mCommonRequirements));
				// COMMON is added after the sort, so it is always last. The sort key concatenates
				// name and number as strings, so "Hero10" orders before "Hero2".
				return results;
			}

			public
            override
			string ToString()
			{
				// The pooled holder must be released after its text is taken; result is copied out
				// first for that reason.
				var sb = ObjectPool<StringBuilderHolder>.Allocate();

				sb.Builder.AppendLine("Resource statistics collected from " + mCommonRequirements.TestsNumber + " battles");
				// Dictionary order is not sorted, so the pairs are copied out and ordered by
				// "HeroId#Count" text to make the output stable.
				var keyValuePairs = new List<KeyValuePair<HeroPresence, RequirementsList>>();
				foreach(var keyValuePair in mRequirements) {
					keyValuePairs.Add(keyValuePair);
				}

				// sorting by the ordinal comparison of the keys' string forms
				keyValuePairs.Sort((KeyValuePair<HeroPresence, RequirementsList> l, KeyValuePair<HeroPresence, RequirementsList> r) => (String.CompareOrdinal(l.Key.ToString(), r.Key.ToString())));

				foreach(var keyValuePair in keyValuePairs) {
					var stats = keyValuePair.Value;
					sb.Builder.AppendLine(keyValuePair.Key + " (" + stats.TestsNumber + ") -> ...");
					for (var e = 0; e != stats.Count; ++e) {
						sb.Builder.AppendLine(stats[e].ToString());
					}
				}

				sb.Builder.AppendLine("COMMON (" + mCommonRequirements.TestsNumber + ") -> ...");
				for (var e = 0; e != mCommonRequirements.Count; ++e) {
					sb.Builder.AppendLine(mCommonRequirements[e].ToString());
				}
				var result = sb.Builder.ToString();
				sb.Release();
				return result;
			}

			public
			void ReadFrom(IBinaryReader serializer, Protocol protocol = Protocol.V_2)
			{
				// With the default V_2 the real protocol comes from a byte at the head of the
				// stream, and that value then drives every nested read. Passing V_1 means the
				// stream has no such byte and is read in the old layout.
				if (protocol > Protocol.V_1) {
					var readProtocol = (byte)0x00;
					serializer.Add(ref readProtocol);
					protocol = (Protocol)readProtocol;
				}

				var requirementsCount = 0;
				serializer.Add(ref requirementsCount);
				// Only the hero map is cleared here; the common list clears its own table and list
				// inside its ReadFrom.
				mRequirements.Clear();
				for (var e = 0; e != requirementsCount; ++e) {
					var heroId = String.Empty;
					var heroCount = 0;
					serializer.Add(ref heroId);
					serializer.Add(ref heroCount);
					var list = new RequirementsList();
					list.ReadFrom(serializer, protocol);
					mRequirements.Add(new HeroPresence(heroId, heroCount), list);
				}

				mCommonRequirements.ReadFrom(serializer, protocol);
			}

			public
			void WriteTo(IBinaryWriter serializer)
			{
				// The layout is the protocol byte, the hero entry count, then per entry hero id,
				// hero count and list, and finally the common list. This matches what ReadFrom
				// expects under V_2.
				var protocol = (byte)Protocol.V_2;
				serializer.Add(ref protocol);

				var length = mRequirements.Count;
				serializer.Add(ref length);
				foreach(var keyValuePair in mRequirements) {
					var heroId = keyValuePair.Key.HeroId;
					var heroCount = keyValuePair.Key.Count;
					serializer.Add(ref heroId);
					serializer.Add(ref heroCount);
					keyValuePair.Value.WriteTo(serializer);
				}

				mCommonRequirements.WriteTo(serializer);
			}

			/// <summary>
			/// Enumerate the resource set from this instance, content from
			/// <paramref name="presentHeroes"/> and <paramref name="unitDescriptions"/>.
			/// </summary>
			public
			Dictionary<ResourceInfo, double> Enumerate(IDictionary<Int16, int> presentHeroes, Common.Descriptions unitDescriptions)
			{
				// The estimate per resource is Expectation plus the Variance property, which
				// returns a square root, so it is mean plus one standard deviation. Common
				// requirements seed the map; each present hero's requirements add on top. Example:
				// common A with mean 2 and spread 1 gives 3, and a hero adding A with mean 1 and
				// spread 0 makes it 4.
				var results = new Dictionary<ResourceInfo, double>();
				var length = mCommonRequirements.Count;
				for (var e = 0; e < length; e++) {
					results.Add(mCommonRequirements[e].Resource, mCommonRequirements[e].Count.Expectation + mCommonRequirements[e].Count.Variance);
				}

				// Enumerate hero-presences
				foreach(var keyVal in presentHeroes) {
					// Presence keys are built from the unit description's Name and the hero count,
					// so they only match if the stored HeroId uses that same name.
					var key = new HeroPresence(unitDescriptions.GetUnitDescription(keyVal.Key).Name, keyVal.Value);
					RequirementsList heroRequirements;
					if (mRequirements.TryGetValue(key, out heroRequirements)) {
						length = heroRequirements.Count;
						for (var e = 0; e != length; ++e) {
							var requirement = heroRequirements[e];
							var r = requirement.Resource;
							var c = requirement.Count;
							double existingValue;
							// For a resource not yet in the map TryGetValue leaves existingValue
							// at 0, so the first contribution is stored as is.
							results.TryGetValue(r, out existingValue);
							results[r] = existingValue + (c.Expectation + c.Variance);
						}
					} else {
						// A presence with no recorded statistics adds nothing to the result; only
						// a warning is logged.
						Log.w("Resource Usage Statistics: Unable to find resource use case for {0}", key);
					}
				}

				return results;
			}

			public
				interface IResourcesUseCase
			{
				string HeroName { get; }
				int HeroesNumber { get; }

				IEnumerable<KeyValuePair<ResourceInfo, IExperimentSet>> Usages { get; }
			}

			/// <summary>
			/// Readonly view of <see cref="ExperimentSet"/>.
			/// </summary>
			public
			abstract class IExperimentSet
			{
				/// <summary>
				/// Only running sums are kept, which lets sets be merged or padded by plain
				/// addition without storing individual results.
				/// </summary>
				protected double mSum;
				protected double mSumOfSquares;
				protected int mExperimentsNumber;

				protected IExperimentSet()
				{
					mSum = 0;
					mSumOfSquares = 0.0;
					mExperimentsNumber = 0;
				}

				/// <summary>
				/// Gets size of the source set of experiments.
				/// </summary>
				/// <value>The size.</value>
				public int Size { get { return mExperimentsNumber; } }

				/// <summary>
				/// Gets the expectation of the set of experiments.
				/// </summary>
				/// <value>The expectation.</value>
				public double Expectation { get { return mSum / mExperimentsNumber; } }
				/// <summary>
				/// Gets the variance of the set of experiments.
				/// </summary>
				/// <value>The variance.</value>
				public double Variance
				{
					get {
						var e = Expectation;
						// This is the population form E[x²] − E[x]². With no experiments both
						// divisions are 0/0 and give NaN. Example: results 1 and 5 give 13 − 9 =
						// 4, and the property returns sqrt(4) = 2.
						var v = (mSumOfSquares / mExperimentsNumber) - (e*e);
						if (v < 0) {
							// Because of precision of mSum, mSumOfSquares -- it can be less in some cases. We reject this
							// failure here.
							v = 0.0;
						}
						return Math.Sqrt(v);
					}
				}
			}
			/// <summary>
			/// The mutable side of IExperimentSet; RequirementsList changes these in place through
			/// the references held by Requirement.
			/// </summary>
			class ExperimentSet : IExperimentSet
			{
				public
				ExperimentSet() : base()
				{
				}

				public
				ExperimentSet(double singleExperimentResult) : this()
				{
					AddExperimentResult(singleExperimentResult);
				}

				public
				void AddExperimentResult(double value)
				{
					mSum += value;
					mSumOfSquares += (value * value);
					++mExperimentsNumber;
				}

				/// <summary>
				/// Equivalent to calling the single-value overload count times; FinishAppend and
				/// the V_1 reader use it to add many identical results at once.
				/// </summary>
				public
				void AddExperimentResult(double value, int count)
				{
					mSum += (value * count);
					mSumOfSquares += (value * value * count);
					mExperimentsNumber += count;
				}

				/// <summary>
				/// Merges two sets exactly, since means and spreads are rebuilt from the summed
				/// totals.
				/// </summary>
				public
				void AddExperimentResults(ExperimentSet set)
				{
					mSum += set.mSum;
					mSumOfSquares += set.mSumOfSquares;
					mExperimentsNumber += set.mExperimentsNumber;
				}

				/// <summary>
				/// One method serves both directions: the serializer fills or emits the refs in the
				/// order count, sum, sum of squares. Because the fields are then reassigned from
				/// the float locals, even a write leaves the in-memory sums rounded to float
				/// precision.
				/// </summary>
				public
				void ReadWrite(IBinarySerializer serializer)
				{
					// We don't need too big precision
					var sum = (float)mSum;
					var sumOfSquares = (float)mSumOfSquares;
					serializer.Add(ref mExperimentsNumber);
					serializer.Add(ref sum);
					serializer.Add(ref sumOfSquares);
					mSum = sum;
					mSumOfSquares = sumOfSquares;
				}

				public
                override
				string ToString()
				{
					// Prints the mean followed by the square-root spread in parentheses.
					return Expectation + "(" + Variance + ")";
				}

				// Unit Tests
				[UT.UT("Experiments Set")]
				static
				void UT(UT.IUTest test)
				{
					// Checks the worked case 1 and 5: size 2, mean 3, and a spread of 2 as sqrt(13
					// − 9).
					var set = new ExperimentSet();
					test.Assert(set.Size == 0);
					set.AddExperimentResult(1.0);
					test.Assert(set.Size == 1);
					test.Equal(set.Expectation, 1.0);
					test.Equal(set.Variance, 0.0);
					set.AddExperimentResult(5);
					test.Assert(set.Size == 2);
					test.Equal(set.Expectation, 3.0);
					test.Equal(set.Variance, 2.0);
				}
			}

			// A UT.
			class ResourceUsageTable
			{
				private DescriptionProviderImpl mDescriptions;
				private List<UnitResourceUsage> mUnits = new List<UnitResourceUsage>();

				/// <summary>
				/// Units get type ids round robin: 3 types and 7 units give types 0,1,2,0,1,2,0.
				/// Each id must be below UnitTypesNumber for GetUnitDesc to find it.
				/// </summary>
				public
				ResourceUsageTable(int UnitTypesNumber, int UnitsNumber)
				{
					mDescriptions = new DescriptionProviderImpl(UnitTypesNumber);
					for (var e = 0; e < UnitsNumber; e++) {
						mUnits.Add(new UnitResourceUsage((Int16)(e % UnitTypesNumber)));
					}
				}

				public
				void Collect(ResourcesUsageCollector collector)
				{
					for (var e = 0; e < mUnits.Count; ++e) {
						mUnits[e].Collect(collector);
					}
				}

				class UnitResourceUsage
				{
					private readonly Int16 mTypeId;

					private int AbilitiesNumber = 3;

					private readonly List<KeyValuePair<UInt16, List<int>>> mUsedFxes = new List<KeyValuePair<UInt16, List<int>>>();
					private readonly List<KeyValuePair<UInt16, List<int>>> mUsedDispatches = new List<KeyValuePair<UInt16, List<int>>>();

					/// <summary>
					/// Builds ten resource ids, 1 to 10, each with AbilitiesNumber random entries
					/// in the range 0 to 2. Even ids become effects and odd ids become dispatches,
					/// five of each.
					/// </summary>
					public
					UnitResourceUsage(Int16 typeId)
					{
						mTypeId = typeId;
						var rnd = new System.Random();
						for (var resourceId = (UInt16)1; resourceId <= 10; ++resourceId) {
							var t = new KeyValuePair<UInt16, List<int>>(resourceId, new List<int>());
							for (var i = 0; i != AbilitiesNumber; ++i) {
								t.Value.Add(rnd.Next(3));
							}
							
							// The parity split keeps effect and dispatch ids disjoint, which
							// matters because the collector keeps both kinds in one map keyed by
							// id.
							if (resourceId % 2 == 0) {
								mUsedFxes.Add(t);
							} else {
								mUsedDispatches.Add(t);
							}
						}
					}

					public
					void Collect(ResourcesUsageCollector collector)
					{
						// The unit reference from SPAWN is not kept, so it is not part of the
						// release loop below.
						collector.ResourceUnit(mTypeId).AcquireBy(mTypeId, "SPAWN");
						var acquirers = new List<ResourcesUsageCollector.IResourceRef>();
						for(var e = 0; e != mUsedFxes.Count; ++e) {
							var res = collector.ResourceFx(mUsedFxes[e].Key);
							for (var a = 0; a != mUsedFxes[e].Value.Count; ++a) {
								var anyR = res.AcquireBy(mTypeId, "ability" + a);
								acquirers.Add(anyR);
							}
						}
						for (var e = 0; e != mUsedDispatches.Count; ++e) {
							var res = collector.ResourceDispatch(mUsedDispatches[e].Key);
							for (var a = 0; a != mUsedDispatches[e].Value.Count; ++a) {
								var anyR = res.AcquireBy(mTypeId, "ability" + a);
								acquirers.Add(anyR);
							}
						}

						// Every effect and dispatch reference acquired above is released only
						// after all of them are taken.
						foreach(var tmpAcquirer in acquirers) {
							tmpAcquirer.Release();
						}
					}
				}
			}

			class DescriptionProviderImpl : IDescriptionsProvider
			{
				public List<UnitDescriptionImpl> Units = new List<UnitDescriptionImpl>();
				public DescriptionProviderImpl(int unitsNumber)
				{
					for(var e = 0; e < unitsNumber; e++) { 
						var desc = new UnitDescriptionImpl(e, "UnitName" + e, "UnitModelPath" + e);
						Units.Add(desc);
					}
				}

				/// <summary>
				/// Indexes the list directly, so unitId must lie in 0 to unitsNumber − 1.
				/// </summary>
				public
				IUnitDescription GetUnitDesc(Int16 unitId)
				{
					return Units[unitId];
				}

				public
				class UnitDescriptionImpl : IUnitDescription
				{
					public List<string> Abilities = new List<string>();
					public UnitDescriptionImpl(int id, string name, string model)
					{
						DescriptionId = id;
						Name = name;
						ModelPath = model;
						Abilities.Add("ability1");
						Abilities.Add("ability2");
						Abilities.Add("ability3");
					}
					
					public
					int DescriptionId { get; private set; }
					public string Name { get; private set; }
					public string ModelPath { get; private set; }
				}
			}

			public
			interface IDescriptionsProvider
			{
				IUnitDescription GetUnitDesc(Int16 unitId);
			}

			public
			interface IUnitDescription
			{
				int DescriptionId { get; }
				string Name { get; }
				string ModelPath { get; }
			}

			/// <summary>
			/// Stored as one byte in the stream by ResourceInfo.SerializeTo.
			/// </summary>
			public enum ResourceType : byte
			{
				Unit = 0,
				DispatchOrFx = 1,
				Unknown = 2,
			}

			/// <summary>
			/// Readers compare with "&gt; V_1", which relies on V_2 having the larger byte value.
			/// </summary>
			public
			enum Protocol : byte
			{
				/// <summary>
				/// Protocol with Experiment set not supported
				/// </summary>
				V_1 = 0,
				V_2 = 1
			}

			public
			struct ResourceAcquirer : IEquatable<ResourceAcquirer>
			{
				private readonly Int16 mCasterId;
				private readonly string mAbilityName;

				public
				ResourceAcquirer(Int16 casterId, string abilityName)
				{
					mCasterId = casterId;
					mAbilityName = abilityName;
				}

				/// <summary>
				/// The default value has a null ability name, which is exactly what IsValid treats
				/// as invalid.
				/// </summary>
				public
				static
				readonly
				ResourceAcquirer Invalid = default(ResourceAcquirer);

				public
				bool IsValid { get { return (mAbilityName != null); } }

				public
				Int16 CasterId { get { return mCasterId; } }

				public
				string AbilityName { get { return mAbilityName; } }


				public
				override
				int GetHashCode()
				{
					// XORs the ability name hash with the caster id; a null name counts as 0, so
					// the default value hashes to 0.
					return (mAbilityName != null ? mAbilityName.GetHashCode() : 0) ^ mCasterId;
				}

				public
				override
				bool Equals(object obj)
				{
					if (obj is ResourceAcquirer) {
						var asAcquirer = (ResourceAcquirer)obj;
						return Equals(asAcquirer);
					}
					return false;
				}

				public
				bool Equals(ResourceAcquirer other)
				{
					return mCasterId == other.mCasterId && mAbilityName == other.mAbilityName;
				}
			}

			/// <summary>
			/// Identifies a resource by type, description id and prefab name. It serves as a
			/// dictionary key in RequirementsList and in Enumerate results, so all three fields are
			/// readonly.
			/// </summary>
			public
			class ResourceInfo : IEquatable<ResourceInfo>, IComparable<ResourceInfo>
			{
				public
				readonly ResourceType Type;
				public
				readonly int Description;
				public
				readonly string PrefabName;
				public
				ResourceInfo(ResourceType type, int description, string prefab)
				{
					this.Type = type;
					this.Description = description;
					this.PrefabName = prefab;
				}

				/// <summary>
				/// V_1 data holds only the prefab name, so type stays Unknown and description 0
				/// until RestoreMissingData fixes them.
				/// </summary>
				public
				static
				ResourceInfo Deserialize(IBinarySerializer serializer, Protocol protocol)
				{
					byte type = (byte)ResourceType.Unknown;
					int descr = 0;
					string prefabName = string.Empty;
					if (protocol > Protocol.V_1) {
						serializer.Add(ref type);
						serializer.Add(ref descr);
					}
					serializer.Add(ref prefabName);
					return new ResourceInfo((ResourceType)type, descr, prefabName);
				}

				/// <summary>
				/// Always writes the full V_2 layout of type byte, description and prefab name.
				/// </summary>
				public
				void SerializeTo(IBinarySerializer serializer)
				{
					var type = (byte)Type;
					var descr = Description;
					var prefabName = PrefabName;
					serializer.Add(ref type);
					serializer.Add(ref descr);
					serializer.Add(ref prefabName);
				}

				public
                override
				string ToString()
				{
					return "[" + Type + "#" + Description + ": " + PrefabName + "]";
				}

				/// <summary>
				/// Hashes only the prefab name. That is consistent with Equals, since equal objects
				/// share a prefab, but entries that differ only in type or description share a
				/// hash.
				/// </summary>
				public
                override
				int GetHashCode()
				{
					return PrefabName.GetHashCode();
				}

				public override bool Equals(object obj)
				{
					return Equals(obj as ResourceInfo);
				}

				/// <summary>
				/// other == null goes through the overloaded operator, which settles on
				/// ReferenceEquals before any further Equals call, so it returns without recursing.
				/// </summary>
				public bool Equals(ResourceInfo other)
				{
					if (other == null) {
						return false;
					}
					return Type == other.Type && PrefabName == other.PrefabName && Description == other.Description;
				}

				/// <summary>
				/// Orders by prefab name ordinally, then type, then description; any instance sorts
				/// after null.
				/// </summary>
				public int CompareTo(ResourceInfo other)
				{
					if (other == null) {
						return 1;
					}
					var resultOfCompare = String.CompareOrdinal(PrefabName, other.PrefabName);
					if (resultOfCompare == 0) {
						resultOfCompare = Type.CompareTo(other.Type);
						if (resultOfCompare == 0) {
							resultOfCompare = Description.CompareTo(other.Description);
						}
					}
					return resultOfCompare;
				}

				/// <summary>
				/// True for the same reference, including both null; false when only the left side
				/// is null. Otherwise Equals decides, and it handles a null right side.
				/// </summary>
				public static bool operator == (ResourceInfo r1, ResourceInfo r2) {
					if (ReferenceEquals(r1, r2)) {
						return true;
					}
					if (ReferenceEquals(r1, null)) {
						return false;
					}
					return r1.Equals(r2);
				}

				public static bool operator !=(ResourceInfo r1, ResourceInfo r2) {
					return !(r1 == r2);
				}

			}

			private
			class ResourcesUseCase : IResourcesUseCase
			{
				private
				readonly string mHeroName;
				private
				readonly int mHeroesNumber;
				
				/// <summary>
				/// Shares the list with the owning ResourceRequirements, so Usages reflects its
				/// current contents.
				/// </summary>
				private
				RequirementsList mRequirementsList;

				public
				ResourcesUseCase(string heroName, int heroesNumber, RequirementsList requirementsList)
				{
					mHeroName = heroName;
					mHeroesNumber = heroesNumber;
					mRequirementsList = requirementsList;
				}

				public
				string HeroName { get { return mHeroName; } }

				public
				int HeroesNumber { get { return mHeroesNumber; } }

				public
				IEnumerable<KeyValuePair<ResourceInfo, IExperimentSet>> Usages
				{
					// Yields lazily, so the list is read at enumeration time, not when Usages is
					// fetched.
					get {
						for (var i = 0; i != mRequirementsList.Count; ++i) {
							var element = mRequirementsList[i];
							yield return new KeyValuePair<ResourceInfo, IExperimentSet>(element.Resource, element.Count);
						}
					}
				}
			}

			/// <summary>
			/// A dictionary key with no Equals or GetHashCode override, so it uses the default
			/// value-type equality over HeroId and Count.
			/// </summary>
			private
			struct HeroPresence : IComparable<HeroPresence>
			{
				public readonly string HeroId;
				public readonly int Count;

				public 
				HeroPresence(string heroId, int count)
				{
					this.HeroId = heroId;
					Count = count;
				}

				public
				int CompareTo(HeroPresence other)
				{
					var resultOfCompare = string.Compare(HeroId, other.HeroId, StringComparison.Ordinal);
					if (resultOfCompare == 0) {
						resultOfCompare = Count.CompareTo(other.Count);
					}
					return resultOfCompare;
				}

				public
                override
				string ToString()
				{
					return HeroId + "#" + Count;
				}
			}

			/// <summary>
			/// Although this is a struct, Count refers to a shared ExperimentSet. Changes made
			/// through a copy, as in Append and FinishAppend, therefore land in the stored set.
			/// </summary>
			private
			struct Requirement : IComparable<Requirement>
			{
				public readonly ResourceInfo Resource;
				public readonly ExperimentSet Count;

				public
				Requirement(ResourceInfo resource, ExperimentSet count)
				{
					Resource = resource;
					Count = count;
				}

				public
				int CompareTo(Requirement other)
				{
					return Resource.CompareTo(other.Resource);
				}

				public
                override
				string ToString()
				{
					return Resource + ": " + Count;
				}
			}

			private
			class RequirementsList
			{
				/// <summary>
				/// mTestsNumber is the number of tests the list accounts for. mAppendedTestsNumber
				/// is the largest experiment size seen by Append since the last FinishAppend.
				/// mTable maps each resource to its index in mRequirements.
				/// </summary>
				private int mTestsNumber;
				private int mAppendedTestsNumber;
				private readonly List<Requirement> mRequirements = new List<Requirement>();
				private readonly Dictionary<ResourceInfo, int> mTable = new Dictionary<ResourceInfo, int>();

				public
				RequirementsList()
				{
				}

				public
				int TestsNumber { get { return mTestsNumber; } }

				public
				int Count { get { return mRequirements.Count; } }

				public
				Requirement this[int id] {
					get { 
						return mRequirements[id];
					}
				}

				/// <summary>
				/// A repeated resource merges into the existing set; a new one gets the next index
				/// and a table entry, keeping the list and table in step.
				/// </summary>
				public
				void Append(Requirement requirement)
				{
					mAppendedTestsNumber = Math.Max(mAppendedTestsNumber, requirement.Count.Size);

					int requirementsId;
					if (mTable.TryGetValue(requirement.Resource, out requirementsId)) {
						mRequirements[requirementsId].Count.AddExperimentResults(requirement.Count);
					} else {
						requirementsId = mRequirements.Count;
						mRequirements.Add(requirement);
						mTable.Add(requirement.Resource, requirementsId);
					}
				}

				/// <summary>
				/// Raises the test count by the batch size and pads every shorter set with copies
				/// of its own mean, which keeps the mean and shrinks the spread. Example: 10 tests,
				/// then a batch of 5 adds B with mean 2 and size 5; tests become 15, and B gains 10
				/// results of 2 while its mean stays 2.
				/// </summary>
				public
				void FinishAppend()
				{
					if (mAppendedTestsNumber != 0) {
						mTestsNumber += mAppendedTestsNumber;
						mAppendedTestsNumber = 0;

						for(var i = 0; i != mRequirements.Count; ++i) {
							var experimentCount = mRequirements[i].Count.Size;
							Diagnostics.Assert(experimentCount <= mTestsNumber);
							if (experimentCount < mTestsNumber) {
								mRequirements[i].Count.AddExperimentResult(mRequirements[i].Count.Expectation, mTestsNumber - experimentCount);
							}
						}
					}
				}

				public
				void RestoreMissingData(Common.Descriptions unitDescriptions)
				{
					for (var i = 0; i != mRequirements.Count; ++i) {
						var t = mRequirements[i];
						ResourceInfo lostResource = null;

						// find unitDescription by model
						foreach (var desc in unitDescriptions.UnitDescriptions) {
							// A match against any unit's model prefab marks the resource as that
							// unit; anything unmatched is taken to be an effect or dispatch with
							// description 0.
							if (desc.Value.GetSkinData(UnitSkinDataKind.Model, 0) == t.Resource.PrefabName) {
								lostResource = new ResourceInfo(ResourceType.Unit, desc.Value.DescriptionId, 
									t.Resource.PrefabName);
								break;
							}
						}
						if (lostResource == null) {
							lostResource = new ResourceInfo(ResourceType.DispatchOrFx, 0 /* No idea */, t.Resource.PrefabName);
						}
						t = new Requirement(lostResource, t.Count);
						mRequirements[i] = t;
					}
					// Keys changed type and description above, and equality depends on them, so
					// the index table is rebuilt from scratch.
					mTable.Clear();
					for (var i = 0; i != mRequirements.Count; ++i) {
						mTable[mRequirements[i].Resource] = i;
					}
				}

				public
				void ReadFrom(IBinarySerializer serializer, Protocol protocol)
				{
					serializer.Add(ref mTestsNumber);
					var requirementsCount = 0;
					serializer.Add(ref requirementsCount);
					mTable.Clear();
					mRequirements.Clear();
					for (var e = 0; e != requirementsCount; ++e) {
						var resourceInfo = ResourceInfo.Deserialize(serializer, protocol);
						var experimentSet = new ExperimentSet();

						// V_1 stored one double per resource, which is divided by mTestsNumber and
						// recorded as mTestsNumber identical results. Example: 30 over 10 tests
						// gives ten results of 3 with spread 0.
						if (protocol == Protocol.V_1) {
							var tmp = (double)0.0;
							serializer.Add(ref tmp);
							experimentSet.AddExperimentResult(tmp / mTestsNumber, mTestsNumber);
						} else {
							experimentSet.ReadWrite(serializer);
						}
						mTable.Add(resourceInfo, mRequirements.Count);
						mRequirements.Add(new Requirement(resourceInfo, experimentSet));
					}
				}

				public
				void WriteTo(IBinarySerializer serializer)
				{
					// Writing is only valid after FinishAppend, otherwise TestsNumber would not
					// match the experiment sizes.
					Diagnostics.Assert(mAppendedTestsNumber == 0);
					serializer.Add(ref mTestsNumber);
					var requirementsCount = mRequirements.Count;
					serializer.Add(ref requirementsCount);
					for (var e = 0; e != requirementsCount; ++e) {
						mRequirements[e].Resource.SerializeTo(serializer);
						mRequirements[e].Count.ReadWrite(serializer);
					}
				}
			}
		}

		public
		partial class ResourcesUsageCollector
		{
			/// <summary>
			/// Unit resources are keyed by unit id; effects and dispatches share the other map,
			/// keyed by resource id.
			/// </summary>
			readonly ResourceRequirements.IDescriptionsProvider mDescriptionses;
			readonly Dictionary<Int16, ResourceSet> mUnitResources = new Dictionary<short, ResourceSet>();
			readonly Dictionary<UInt16, ResourceSet> mOtherResources = new Dictionary<ushort, ResourceSet>();

			public
			ResourcesUsageCollector(ResourceRequirements.IDescriptionsProvider descriptions)
			{
				mDescriptionses = descriptions;
			}

			public
			ResourceRequirements.IDescriptionsProvider Descriptions { get { return mDescriptionses; } } 

			/// <summary>
			/// Creates and caches a DispatchOrFx set on first request. Since ResourceDispatch uses
			/// the same map, an id asked for through either method returns the same set.
			/// </summary>
			public
			IResource ResourceFx(UInt16 resourceId)
			{
				ResourceSet result;
				if (!mOtherResources.TryGetValue(resourceId, out result)) {
					var resInfo = new ResourceRequirements.ResourceInfo(ResourceRequirements.ResourceType.DispatchOrFx, 
						resourceId, ResourcesHelper.GetResource(resourceId));
					result = new ResourceSet(resInfo);
					mOtherResources.Add(resourceId, result);
				}
				return result;
			}

			public
			IResource ResourceDispatch(UInt16 resourceId)
			{
				ResourceSet result;
				if (!mOtherResources.TryGetValue(resourceId, out result)) {
					var resInfo = new ResourceRequirements.ResourceInfo(ResourceRequirements.ResourceType.DispatchOrFx, 
						resourceId, ResourcesHelper.GetResource(resourceId));
					result = new ResourceSet(resInfo);
					mOtherResources.Add(resourceId, result);
				}
				return result;
			}

			/// <summary>
			/// The unit's ModelPath becomes the prefab name, which is what RestoreMissingData later
			/// matches against model skin data.
			/// </summary>
			public
			IResource ResourceUnit(Int16 resourceId)
			{
				ResourceSet result;
				if (!mUnitResources.TryGetValue(resourceId, out result)) {
					var unitDesc = mDescriptionses.GetUnitDesc(resourceId);
					var resInfo = new ResourceRequirements.ResourceInfo(ResourceRequirements.ResourceType.Unit, 
							unitDesc.DescriptionId, unitDesc.ModelPath);
					
					result = new ResourceSet(resInfo);
					mUnitResources.Add(resourceId, result);
				}
				return result;
			}

			/// <summary>
			/// Yields unit sets first, then effect and dispatch sets, each in dictionary order and
			/// lazily.
			/// </summary>
			public
			IEnumerable<IResource> EnumerateResources()
			{
				foreach (var resource in mUnitResources) {
					yield return resource.Value;
				}
				foreach(var resource in mOtherResources) {
					yield return resource.Value;
				}
			}

			partial class ResourceRef : IResourceRef
			{
				private readonly ResourceSet mOwner;
				public ResourceRef(ResourceSet owner)
				{
					mOwner = owner;
					// A new reference starts with no acquirer, so IsValid is false until one is
					// assigned.
					Acquirer = ResourceRequirements.ResourceAcquirer.Invalid;
				}
			}
		}
		
		#endregion
	}
}
