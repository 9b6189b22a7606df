/*
 * Loads versioned, optionally zlib-compressed binary resource blobs and hands out readers
 * positioned on individual records inside them. A blob is read as a version number, an array of
 * per-type section descriptors (DataTypeDesc with DataRecord offsets), then a typed container.
 * DataConstructor unpacks and deserializes it, keeps the raw bytes, and later resolves a (type id,
 * 1-based record id) pair to a reader at that record's offset. ResourceFactory and the algorithm
 * and resource constructors answer lookups over the loaded container, and ResourceFactory.Build
 * picks a ResourceData subclass by type id. The factory classes map integer model indices to types
 * so serialized data can recreate the right objects; the file ends with the ResourceRequirements
 * constructor, which sorts collected resource uses into per-hero or common groups.
 */
using System;
using System.Linq;
using System.Collections.Generic;
using System.Collections;
using System.Reflection;
using System.IO;
using Shared.BinarySerializer;

namespace Shared.Battle
{
    /////////////////////////////////////////////////////////////////////////////////////////////////
    public abstract partial class Common
    {
        //////////////////////
        // data constructors
        protected class BlobDataDesc : IDataStruct
        {
            /// <summary>
            /// Header read before any section data; Serialize rejects a blob whose stored version
            /// differs, so changing the blob layout needs this number raised in step.
            /// </summary>
            public const int ExporterVersion = 1;

            public int DataVersion;

            public DataTypeDesc[] DataDesc;

            public BlobDataDesc()
            {
            }

            /// <summary>
            /// Stream order is version, then descriptors; BlobData&lt;T&gt; appends its container
            /// after these, so this order must match the writer.
            /// </summary>
            public virtual bool Serialize(IBinarySerializer stream)
            {
                // On the writing side the current version is always stamped, whatever DataVersion
                // held before.
                if (!stream.isReader())
                    DataVersion = ExporterVersion;

                stream.Add(ref DataVersion);

                // A mismatch stops before DataDesc is read, so the descriptors stay unset and the
                // caller gets false.
                if (stream.isReader() && DataVersion != ExporterVersion)
                {
                    DBG.Diagnostics.Assert(false, "Resources data blob version is incorrect! Blob - {0}, Exporter - {1}", DataVersion, ExporterVersion);
                    return false;
                }

                stream.Add(ref DataDesc);

                return true;
            }

            /// <summary>
            /// Shifts every section start by headerSize so offsets that were relative to the data
            /// area become absolute positions in a buffer with a header in front; zero, negative
            /// sizes or missing descriptors leave everything unchanged.
            /// </summary>
            public void AppendHeaderSize(int headerSize)
            {
                if (headerSize > 0 && DataDesc != null)
                {
                    for (int i = 0, count = DataDesc.Length; i < count; i++)
                    {
                        DataTypeDesc desc = DataDesc[i];
                        // DataTypeDesc is a class, so this updates the object held in the array
                        // itself. Example: StartDataPos 100 with headerSize 16 becomes 116.
                        desc.StartDataPos += headerSize;
                    }
                }
            }
        }
        /// <summary>
        /// Deserializes a whole blob of container type T at construction; the result is exposed
        /// through Data.
        /// </summary>
        protected class CommonDataConstructor<T> : DataConstructor where T : IDataStruct
        {
            readonly BlobData<T> mData;

            /// <summary>
            /// A readonly field may be passed by ref only from a constructor, which is why loading
            /// happens here and not in a later call.
            /// </summary>
            public CommonDataConstructor(byte[] data, bool useResourceFactory = false)
            {
                SetBlobData(data, ref mData, useResourceFactory);
            }

            /// <summary>
            /// Dereferences mData, which is null after a failed load, so read this only when
            /// IsInited is true; the derived constructors check IsInited first.
            /// </summary>
            public T Data { get { return mData.Container; } }

            /// <summary>
            /// Builds and loads a throwaway constructor with the default reader; the same IsInited
            /// precondition applies to the returned Data.
            /// </summary>
            public static T CreateFromBytes(byte[] bytes)
            {
                var data = new CommonDataConstructor<T>(bytes);
                return data.Data;
            }
        }
        /// <summary>
        /// Adds the typed container to the header, giving the full blob layout: version,
        /// descriptors, container.
        /// </summary>
        protected class BlobData<T> : BlobDataDesc where T : IDataStruct
        {
            public T Container;

            public override bool Serialize(IBinarySerializer stream)
            {
                // The container is not read when the header fails, for example on a version
                // mismatch.
                if (!base.Serialize(stream))
                    return false;

                stream.Add(ref Container);

                return true;
            }
        }
        //
        //////////////////////

        protected abstract class DataConstructor
        {
            /// <summary>
            /// Section descriptors taken from the loaded blob, used by GetDataStream to find record
            /// offsets in mData.
            /// </summary>
            DataTypeDesc[] mDataDesc;
            /// <summary>
            /// Unpacked blob bytes kept after loading so record readers can later be opened over
            /// the same buffer.
            /// </summary>
            byte[] mData;

            bool mInited;
            public bool IsInited { get { return mInited; } }

            protected DataConstructor()
            {
            }

            /// <summary>
            /// Unpacks data, deserializes it into a new T through a shared reader, and stores the
            /// bytes and descriptors for later record lookups; returns whether deserialization
            /// succeeded.
            /// </summary>
            protected bool SetBlobData<T>(byte[] data, ref T dataInfo, bool useResourceFactory = false) where T : BlobDataDesc, new()
            {
                data = UnpackData(data);
                // Null input returns false here without touching mInited or the stored buffer.
                if (data == null)
                {                    
                    return false;
                }

                mData = data;

                // The resource factory reader can recreate objects from the model indices
                // registered in CommonResoucesFactory; the plain reader uses TrivialFactory.
                // Either way the reader is a shared instance reset to this data.
                var reader = useResourceFactory ? DataStreamReader.ThreadInstance<CommonResoucesFactory>(data) : DataStreamReader.ThreadInstance(data);

                dataInfo = new T();
                var serializedOk = dataInfo.Serialize(reader);

                // Data counts as loaded only when Serialize succeeds; any failed read is treated
                // as wrong data.
                mInited = serializedOk;
                if (!mInited)
                {
                    // On failure the caller's object is dropped so no half-read data can be used,
                    // and mDataDesc becomes null below, so GetDataStream finds nothing.
                    dataInfo = null;
                    Log.e("Wrong data. Read = {0}. Total size {1}, reader pos {2}", mInited, reader.bufferSize, reader.bufferPos);
                }

                mDataDesc = dataInfo != null ? dataInfo.DataDesc : null;

                return mInited;
            }

            /// <summary>
            /// Returns input that lacks the zlib header unchanged, including arrays shorter than
            /// two bytes; otherwise it returns the decompressed bytes.
            /// </summary>
            public static byte[] UnpackData(byte[] data)
            {
                if (data == null)
                    return null;

                // 0x78 followed by 0xDA is a zlib stream header, used here to tell compressed
                // blobs from raw ones.
                if (data.Length >= 2 && data[0] == 0x78 && data[1] == 0xDA)
                {                    
                    var memoryStream = new MemoryStream();
                    // The final true leaves memoryStream open after the zlib stream, so ToArray
                    // can still read the output.
                    var zStream = new Ionic.Zlib.ZlibStream(memoryStream, Ionic.Zlib.CompressionMode.Decompress, true);
                    zStream.Write(data, 0, data.Length);
                    zStream.Flush();

                    data = memoryStream.ToArray();
                }

                return data;
            }

            /// <summary>
            /// Finds the first descriptor whose DataTypeId matches and returns a reader placed at
            /// the requested record; returns null when nothing is loaded, when the id is out of
            /// range, or when the record would run past its section.
            /// </summary>
            IBinarySerializer GetDataStream(DataTypeDesc[] data, int staticDataId, int dataId)
            {
                if (!mInited)
                    return null;

                // Record ids are 1-based; 0 and negative values mean no record.
                if (data == null || dataId <= 0)
                    return null;

                // Converts to a 0-based index into refDataPos, so dataId 3 reads refDataPos[2].
                dataId--;
                foreach (var desc in data)
                {
                    if (desc.DataTypeId == staticDataId)
                    {
                        if (desc.refDataPos == null || desc.refDataPos.Length <= dataId)
                            return null;

                        var refData = desc.refDataPos[dataId];
                        var startPos = desc.StartDataPos;

                        // Keeps the record inside its section. Example: pos 40, size 20 and
                        // DataSize 64 pass because 60 is not above 64, while pos 50 fails at 70.
                        if (refData.pos + refData.size > desc.DataSize)
                            return null;

                        // Record offsets are relative to the section start. Example: StartDataPos
                        // 100 and pos 40 give a reader at byte 140.
                        var readerStartPos = startPos + refData.pos;
                        // The shared plain reader is reset to this position, so a later
                        // ThreadInstance call for the same factory type moves the stream returned
                        // here.
                        return DataStreamReader.ThreadInstance(mData, readerStartPos);
                    }
                }

                return null;
            }

            public IBinarySerializer GetDataStream(int staticDataId, int dataId)
            {
                return GetDataStream(mDataDesc, staticDataId, dataId);
            }
        }

        /// <summary>
        /// Describes one section of a blob: its type id, record count, byte size, start offset and
        /// each record's position and size within the section.
        /// </summary>
        protected class DataTypeDesc : IDataStruct
        {
            public int DataTypeId;
            public int DataCount;
            public int DataSize;
            public int StartDataPos;
            public DataRecord[] refDataPos;

            public DataTypeDesc() { }

            public virtual bool Serialize(IBinarySerializer stream)
            {
                // Field order fixes the serialized layout and must match the exporter.
                stream.Add(ref DataTypeId);
                stream.Add(ref DataCount);
                stream.Add(ref DataSize);
                stream.Add(ref StartDataPos);
                stream.Add(ref refDataPos);
                return true;
            }
        }
        /// <summary>
        /// Location of one record, with pos counted from its section's StartDataPos and size in
        /// bytes.
        /// </summary>
        protected class DataRecord : IDataStruct
        {
            public int pos;
            public int size;

            public bool Serialize(IBinarySerializer stream)
            {
                stream.Add(ref pos);
                stream.Add(ref size);

                return true;
            }
        }

        protected partial class TargetSelectorUnitResData : Common.ResourceData, ITargetSelectorUnitResData
        {
			/// <summary>
			/// Reads or writes the priority list as a 16-bit count followed by one byte per
			/// UnitClassType; the reader path always allocates a fresh array, and writing a null
			/// array stores a count of zero.
			/// </summary>
			void SerializePriorities(IBinarySerializer saver, ref UnitClassValue[] priorities)
			{
				if(saver.isReader())
				{
					short count = 0;
					saver.Add(ref count);
					priorities = new UnitClassValue[count];
					for(int i = 0; i < count; ++i)
					{
						byte priority = 0;
						saver.Add(ref priority);
						priorities[i] = new UnitClassValue((UnitClassType)priority);
					}
				}
				else
				{
					// Only the low 16 bits of the length and the low 8 bits of each value fit the
					// format, because of these casts.
					short count = (short)(priorities!= null ? priorities.Length : 0);
					saver.Add(ref count);
					for( int i = 0; i < count; ++i)
					{
						byte prior = (byte)priorities[i].Value;
						saver.Add(ref prior);
					}
				}
			}
        }

        /// <summary>
        /// UI action entry: a resource id for the enabled state, the effect resource, its kind and
        /// a priority; only the last three are exposed through IUIActionData.
        /// </summary>
        protected class UIActionData : IDataStruct, Common.IUIActionData
        {
            public Common.ResourceID IsEnabled;
            public Common.ResourceID EffectId;

            /// <summary>
            /// Type of battle ui object to be shown.
            /// </summary>
            public Common.UIEffectType EffectType;

            public byte Priority;

            public UIActionData()
            {

            }

            ResourceID IUIActionData.EffectId { get { return EffectId; } }
            UIEffectType IUIActionData.EffectType { get { return EffectType; } }
            byte IUIActionData.Priority { get { return Priority; } }

            public bool Serialize(IBinarySerializer dst)
            {
                dst.Add(ref IsEnabled);
                dst.Add(ref EffectId);
                // The enum goes through a byte temporary because the stream takes byte refs;
                // copying it back after Add lets the same method serve reading and writing.
                byte val = (byte)EffectType;
                dst.Add(ref val);

                EffectType = (UIEffectType)val;

                dst.Add(ref Priority);

                return true;
            }
        }
        
        /// <summary>
        /// UI object resource: base ResourceData fields followed by effect id, priority and two
        /// display flags.
        /// </summary>
        [System.Runtime.InteropServices.GuidAttribute("137B1F4E-4DE7-4160-ADC0-B4EE28925541")]
        public class UIObjectResData : Common.ResourceData, IUIObjectResData
        {
            public ushort EffectId;
            public byte Priority;
            public bool ShowCounter;
            public bool ShowTimeline;

            public UIObjectResData(IBinarySerializer src) : base(src)
            {

            }

            ushort IUIObjectResData.EffectId { get { return EffectId; } }
            bool IUIObjectResData.ShowCounter { get { return ShowCounter; } }
            bool IUIObjectResData.ShowTimeline { get { return ShowTimeline; } }
            byte IUIObjectResData.Priority { get { return Priority; } }

            /// <summary>
            /// Base fields are read or written first and the four fields below follow in this fixed
            /// order.
            /// </summary>
            public override bool Serialize(IBinarySerializer dst)
            {
                base.Serialize(dst);

                dst.Add(ref EffectId);
                dst.Add(ref Priority);
                dst.Add(ref ShowCounter);
                dst.Add(ref ShowTimeline);

                return true;
            }
        }
        //
        /////////////////////////////////////////////////////////////////////////////////////////////////

        /////////////////////////////////////////////////////////////////////////////////////////////////
        //
        // Resources factory
        //
        public class ResourceFactory
        {
            /// <summary>
            /// Holds one ResourceDataConstructor; SetBlobData must run before any lookup or Build,
            /// since every member below goes through mDataConstructor.
            /// </summary>
            public ResourceFactory()
            {
            }

            public static ResourceFactory Instance
            {
                // Created on first access and reused after that.
                get { return mInstance ?? (mInstance = new ResourceFactory()); }
            }

            static ResourceFactory mInstance;

            /// <summary>
            /// Replaces any previous blob; the result tells whether the new one deserialized.
            /// </summary>
            public bool SetBlobData(byte[] data)
            {
                mDataConstructor = new ResourceDataConstructor(data);
                return mDataConstructor.IsInited;
            }

            public Common.ResourceID GetAbilityResourceId(int id)
            {
                return mDataConstructor.GetAbilityResourceId(id);
            }

            public ushort[] GetAbilityUsedResources(int id)
            {
                return mDataConstructor.GetAbilityUsedResources(id);
            }
            
            public ushort[] GetAbilityUsedGuiResources(int id)
            {
                return mDataConstructor.GetAbilityUsedGuiResources(id);
            }

            public short[] GetAbilitySummonIds(int id)
            {
                return mDataConstructor.GetAbilitySummonIds(id);
            }

            public int GetAbilityId(string name)
            {
                return mDataConstructor.GetAbilityId(name);
            }

            public Dictionary<byte, string> GetAnimationNames()
            {
                return mDataConstructor.GetAnimationNames();
            }

            public Dictionary<ushort, string> GetResourceNames()
            {
                return mDataConstructor.GetResourceNames();
            }
            
            public Dictionary<ushort, string> GetGuiResourceNames()
            {
                return mDataConstructor.GetGuiResourceNames();
            }

            /// <summary>
            /// Chooses the concrete ResourceData class from id.TypeId and constructs it over a
            /// reader positioned at record id.ResDataId of the section with the same type id.
            /// Example: TypeId 13 with ResDataId 2 builds a UIObjectResData from the second record
            /// of section 13.
            /// </summary>
            public TRes Build<TRes>(Common.ResourceID id) where TRes : Common.ResourceData
            {
                Common.ResourceData data = null;

                var typeId = id.TypeId;
                var dataId = id.ResDataId;
                switch (typeId)
                {
                    case 1: data = new FloatRuneResourceData(mDataConstructor.GetDataStream(1, dataId)); break;
                    case 2: data = new DeltaTimeRuneResourceData(mDataConstructor.GetDataStream(2, dataId)); break;
                    case 3: data = new ByteRuneResourceData(mDataConstructor.GetDataStream(3, dataId)); break;
                    case 4: data = new IntRuneResourceData(mDataConstructor.GetDataStream(4, dataId)); break;
                    case 5: data = new BoolRuneResourceData(mDataConstructor.GetDataStream(5, dataId)); break;
                    case 6: data = new StringRuneResourceData(mDataConstructor.GetDataStream(6, dataId)); break;
                    case 7: data = new Vector3RuneResourceData(mDataConstructor.GetDataStream(7, dataId)); break;
                    case 9: data = new AbilityResData(mDataConstructor.GetDataStream(9, dataId)); break;
                    case 10: data = new AbilitySetData(mDataConstructor.GetDataStream(10, dataId)); break;
                    case 11: data = new DispatchResData(mDataConstructor.GetDataStream(11, dataId)); break;
                    case 12: data = new FxObjectResData(mDataConstructor.GetDataStream(12, dataId)); break;
                    case 13: data = new UIObjectResData(mDataConstructor.GetDataStream(13, dataId)); break;
                    // Type ids not listed, such as 8, assert and leave data null, so Build returns
                    // null.
                    default: DBG.Diagnostics.Assert(false); break;
                }

                // The as cast also returns null when the built object is not a TRes.
                return data as TRes;
            }

            ResourceDataConstructor mDataConstructor;
        }

        /// <summary>
        /// Answers ability questions from an algorithm blob whose container lists
        /// AbilityAlgorithmRecord entries.
        /// </summary>
        protected class AlgorythmDataConstructor : CommonDataConstructor<AlgorythmsDataDesc>
        {
            public AlgorythmDataConstructor(byte[] data) : base(data)
            {
            }

            /// <summary>
            /// Returns the algorithm and context ids of the first record with a matching Id; both
            /// outputs are Invalid and the result false when nothing is loaded or no record
            /// matches.
            /// </summary>
            public bool GetAbilityAlgorithmId(int id, out AlgorithmID abilityId, out AlgorithmID abilityContexId)
            {
                abilityId = AlgorithmID.Invalid;
                abilityContexId = AlgorithmID.Invalid;

                if (!IsInited || Data.Abilities == null)
                    return false;

                foreach (var item in Data.Abilities)
                {
                    if (item.Id == id)
                    {
                        abilityId = item.AlgId;
                        abilityContexId = item.ContextId;

                        return true;
                    }
                }

                return false;
            }

            /// <summary>
            /// Linear search by exact name; returns -1 when not loaded or not found, and the first
            /// match wins if names repeat.
            /// </summary>
            public int GetAbilityId(string name)
            {
                if (!IsInited || Data.Abilities == null)
                    return -1;

                foreach (var item in Data.Abilities)
                {
                    if (item.Name == name)
                        return item.Id;
                }

                return -1;
            }

            /// <summary>
            /// Returns an empty string instead of null when the id is unknown or nothing is loaded.
            /// </summary>
            public string GetAbilityName(int id)
            {
                if (!IsInited || Data.Abilities == null)
                    return string.Empty;

                foreach (var item in Data.Abilities)
                {
                    if (item.Id == id)
                        return item.Name;
                }

                return string.Empty;
            }

            /// <summary>
            /// flags is zero whenever false is returned.
            /// </summary>
            public bool GetAbilityFlags( int id, out uint flags )
            {
                flags = 0u;

                if (!IsInited || Data.Abilities == null)
                    return false;

                foreach (var item in Data.Abilities)
                {
                    if (item.Id == id)
                    {
                        flags = item.Flags;
                        return true;
                    }
                }

                return false;
            }
        }


        /// <summary>
        /// Per-ability entry in the resource blob: id, name, lists of used resource and GUI
        /// resource ids, summon ids and the ability's own ResourceID, in serialized order.
        /// </summary>
        protected class AbilityResourceRecord : IDataStruct
        {
            public int Id;
            public string Name;
            public ushort[] UsedResourceIds;
            public ushort[] UsedGuiResourceIds;
            public short[] RegistraredSummonIds;
            public Common.ResourceID ResId;

            public bool Serialize(IBinarySerializer stream)
            {
                stream.Add(ref Id);
                stream.Add(ref Name);
                stream.Add(ref UsedResourceIds);
                stream.Add(ref UsedGuiResourceIds);
                stream.Add(ref RegistraredSummonIds);
                stream.Add(ref ResId);
                return true;
            }
        }
        protected class AnimationNameRecord : IDataStruct
        {
            public byte Id;
            public string Name;

            public bool Serialize(IBinarySerializer stream)
            {
                stream.Add(ref Id);
                stream.Add(ref Name);
                return true;
            }
        }
        protected class ResourceNameRecord : IDataStruct
        {
            public ushort Id;
            public string Name;

            public bool Serialize(IBinarySerializer stream)
            {
                stream.Add(ref Id);
                stream.Add(ref Name);
                return true;
            }
        }

        //////////////////////
        //
        // data constructors
        protected class ResourcesDataDesc : IDataStruct
        {
            /// <summary>
            /// Container of the resource blob; the four arrays are serialized in this order.
            /// </summary>
            public ResourceNameRecord[] ResourceNames;
            public ResourceNameRecord[] GuiResourceNames;
            public AnimationNameRecord[] AnimNames;
            public AbilityResourceRecord[] Abilities;

            public bool Serialize(IBinarySerializer stream)
            {
                stream.Add(ref ResourceNames);
                stream.Add(ref GuiResourceNames);
                stream.Add(ref AnimNames);
                stream.Add(ref Abilities);
                return true;
            }
        }
        /// <summary>
        /// Container of the algorithm blob.
        /// </summary>
        protected class AlgorythmsDataDesc : IDataStruct
        {
            public AbilityAlgorithmRecord[] Abilities;

            public bool Serialize(IBinarySerializer stream)
            {
                stream.Add(ref Abilities);
                return true;
            }
        }
        /// <summary>
        /// Per-ability algorithm entry; field order fixes the serialized layout.
        /// </summary>
        protected class AbilityAlgorithmRecord : IDataStruct
        {
            public int Id;
            public uint Flags;
            public string Name;
            public AlgorithmID AlgId;
            public AlgorithmID ContextId;

            public bool Serialize(IBinarySerializer stream)
            {
                stream.Add(ref Id);
                stream.Add(ref Flags);
                stream.Add(ref Name);
                stream.Add(ref AlgId);
                stream.Add(ref ContextId);
                return true;
            }
        }
        /// <summary>
        /// Lookups over a resource blob; each method returns null, -1 or ResourceID.Invalid when
        /// the blob failed to load or the ability id is unknown.
        /// </summary>
        protected class ResourceDataConstructor : CommonDataConstructor<ResourcesDataDesc>
        {
            public ResourceDataConstructor(byte[] data) : base(data)
            {
            }

            public Common.ResourceID GetAbilityResourceId(int id)
            {
                // Only this method checks Abilities for null before searching.
                if (!IsInited || Data.Abilities == null)
                    return Common.ResourceID.Invalid;

                var abilityData = FindAbility(id);
                return abilityData == null ? Common.ResourceID.Invalid : abilityData.ResId;
            }

            public ushort[] GetAbilityUsedResources(int id)
            {
                if (!IsInited)
                    return null;

                var abilityData = FindAbility(id);
                return abilityData == null ? null : abilityData.UsedResourceIds;
            }

            public ushort[] GetAbilityUsedGuiResources(int id)
            {
                if (!IsInited)
                    return null;

                var abilityData = FindAbility(id);
                return abilityData == null ? null : abilityData.UsedGuiResourceIds;
            }

            public short[] GetAbilitySummonIds(int id)
            {
                if (!IsInited)
                    return null;

                var abilityData = FindAbility(id);
                return abilityData == null ? null : abilityData.RegistraredSummonIds;
            }

            /// <summary>
            /// Linear scan returning the first record with the given Id, or null; it needs
            /// Data.Abilities to be non-null.
            /// </summary>
            AbilityResourceRecord FindAbility(int id)
            {
                for (int i = 0; i < Data.Abilities.Length; i++)
                {
                    var ability = Data.Abilities[i];
                    if (ability.Id == id)
                        return ability;
                }

                return null;
            }

            /// <summary>
            /// Builds a new id-to-name map on each call; Dictionary.Add throws if two records share
            /// an id.
            /// </summary>
            public Dictionary<byte, string> GetAnimationNames()
            {
                if (!IsInited)
                    return null;

                Dictionary<byte, string> animNames = new Dictionary<byte, string>(Data.AnimNames.Length);
                foreach (var item in Data.AnimNames)
                    animNames.Add(item.Id, item.Name);

                return animNames;
            }

            /// <summary>
            /// Same as GetAnimationNames but for ResourceNames, with the same duplicate-id rule.
            /// </summary>
            public Dictionary<ushort, string> GetResourceNames()
            {
                if (!IsInited)
                    return null;

                var resourceNames = new Dictionary<ushort, string>(Data.ResourceNames.Length);
                foreach (var item in Data.ResourceNames)
                    resourceNames.Add(item.Id, item.Name);

                return resourceNames;
            }
            
            /// <summary>
            /// Same as GetResourceNames but over the GUI resource list.
            /// </summary>
            public Dictionary<ushort, string> GetGuiResourceNames()
            {
                if (!IsInited)
                    return null;

                var resourceNames = new Dictionary<ushort, string>(Data.GuiResourceNames.Length);
                foreach (var item in Data.GuiResourceNames)
                    resourceNames.Add(item.Id, item.Name);

                return resourceNames;
            }

            public int GetAbilityId(string name)
            {
                if (!IsInited || Data.Abilities == null)
                    return -1;

                foreach (var item in Data.Abilities)
                {
                    // Null records are skipped here, unlike in FindAbility.
                    if (item != null && item.Name == name)
                        return item.Id;
                }

                return -1;
            }
        }

        /// <summary>
        /// Serializer factory base: subclasses map types to model indices, and this class can also
        /// create any type through its public parameterless constructor.
        /// </summary>
        public abstract class BaseFactory : IDataStructFactory
        {
            public abstract bool SerialiseModelIndex();
            public abstract int? GetIndexForModel(Type modelType);
            public abstract object CreateDataStruct(int modelIndex);

            /// <summary>
            /// Per-instance cache so reflection runs once per type.
            /// </summary>
            Dictionary<Type, ConstructorInfo> constructors = new Dictionary<Type, ConstructorInfo>();

            protected BaseFactory()
            {
            }

            /// <summary>
            /// Shared empty arrays: the empty type list makes GetConstructor look for a
            /// parameterless constructor, and the empty argument array is passed to Invoke.
            /// </summary>
            static Type[] _staticConstructorTypes = new Type[0];
            static object[] _staticConstructorParams = new object[0];

            /// <summary>
            /// Looks up and caches the constructor on first use of a type, then invokes it; the
            /// type needs a public parameterless constructor.
            /// </summary>
            public virtual object CreateDataStruct(Type modelType)
            {
                ConstructorInfo constructor = null;
                if (!constructors.TryGetValue(modelType, out constructor))
                {
                    constructor = modelType.GetConstructor(_staticConstructorTypes);
                    constructors.Add(modelType, constructor);
                }

                return constructor.Invoke(_staticConstructorParams);
            }
        }

        /// <summary>
        /// Creates T with new() for a registered model index and reports typeof(T) for the reverse
        /// lookup.
        /// </summary>
        public class TypedResourceConstructor<T> : IResourceConstructor where T : IDataStruct, new()
        {
            public TypedResourceConstructor()
            {
            }

            /// <summary>
            /// Static in a generic class, so each closed type such as
            /// TypedResourceConstructor&lt;UnitSkinData&gt; holds its own value.
            /// </summary>
            static Type mType = typeof(T);

            Type IResourceConstructor.ResourceType { get { return mType; } }

            object IResourceConstructor.Construct()
            {
                return new T();
            }
        }

        /// <summary>
        /// Factory used when SetBlobData is asked for the resource factory; it knows only the types
        /// registered in its static constructor.
        /// </summary>
        public class CommonResoucesFactory : BaseFactory
        {
            static Dictionary<int, IResourceConstructor> _typesTable;
            static Dictionary<Type, int> _indexTable;

            public CommonResoucesFactory()
            {
            }

            /// <summary>
            /// Fills both lookup tables once per app domain before first use; these ids become part
            /// of serialized data, so changing them breaks existing blobs.
            /// </summary>
            static CommonResoucesFactory()
            {
                _typesTable = new Dictionary<int, IResourceConstructor>();
                _indexTable = new Dictionary<Type, int>();

                Append(1, new TypedResourceConstructor<UnitDescriptionsContainer>());
                Append(2, new TypedResourceConstructor<UnitDescriptionData>());
                Append(10, new TypedResourceConstructor<IntGrowParameter>());
                Append(11, new TypedResourceConstructor<FloatGrowParameter>());
                Append(20, new TypedResourceConstructor<UnitRunesData>());
                Append(21, new TypedResourceConstructor<UnitRuneItem>());
                Append(30, new TypedResourceConstructor<UnitSkinSetData>());
                Append(31, new TypedResourceConstructor<UnitSkinData>());
                Append(40, new TypedResourceConstructor<Equipment>());
                Append(41, new TypedResourceConstructor<EquipmentItemData>());
                Append(42, new TypedResourceConstructor<EquipmentBuffData>());
                Append(43, new TypedResourceConstructor<BuffData>());
                Append(50, new TypedResourceConstructor<AbilitySetData>());
                Append(51, new TypedResourceConstructor<AbilitySlotData>());
                Append(52, new TypedResourceConstructor<AbilitySlotItemData>());
            }

            /// <summary>
            /// Registers the pairing both ways; a repeated id or type throws from Dictionary.Add
            /// during type initialization.
            /// </summary>
            static void Append(int id, IResourceConstructor constructor)
            {
                _typesTable.Add(id, constructor);
                _indexTable.Add(constructor.ResourceType, id);
            }

            public override bool SerialiseModelIndex()
            {
                return true;
            }

            /// <summary>
            /// Returns null for a null type or an unregistered one.
            /// </summary>
            public override int? GetIndexForModel(Type modelType)
            {
                int index;
                if (modelType != null && _indexTable.TryGetValue(modelType, out index))
                    return index;

                return null;
            }

            /// <summary>
            /// Unknown indices yield null instead of throwing.
            /// </summary>
            public override object CreateDataStruct(int modelIndex)
            {
                IResourceConstructor constructor;
                if (_typesTable.TryGetValue(modelIndex, out constructor))
                    return constructor.Construct();

                return null;
            }

            /// <summary>
            /// Overrides the reflection path of BaseFactory so this factory creates objects only by
            /// registered index.
            /// </summary>
            public override object CreateDataStruct(Type modelType)
            {
                return null;
            }
        }

        public sealed class DataStreamWriter : DataWriter
        {
            /// <summary>
            /// The default writer uses TrivialFactory, so no model indices are registered.
            /// </summary>
            public DataStreamWriter() : this(new TrivialFactory())
            {
            }

            public DataStreamWriter(IDataStructFactory factory) : base(factory)
            {
            }
        }

        public static class DataStreamReader
        {
            /// <summary>
            /// Default reader over the shared TrivialFactory instance.
            /// </summary>
            public static DataReader ThreadInstance(byte[] data, int offset = 0)
            {
                return ThreadInstance<TrivialFactory>(data, offset);
            }

            /// <summary>
            /// Gets the single reader kept for factory type F and resets it to data at offset; each
            /// call reuses it, so only one stream per factory type is usable at a time.
            /// </summary>
            public static DataReader ThreadInstance<F>(byte[] data, int offset = 0) where F : IDataStructFactory, new()
            {
                var reader = DataReaderSingleton<F>.Instance;
                reader.Reset(data, offset);
                return reader;
            }
        }

        protected sealed class DataStreamDummyWriter : DummyWriter
        {
            public DataStreamDummyWriter() : this(false)
            {
            }

            public DataStreamDummyWriter(bool hasModelFactory) : base(hasModelFactory)
            {
            }
        }

        /// <summary>
        /// Factory with no index mapping: it reports no indices and creates nothing by index,
        /// leaving only the reflection route inherited from BaseFactory.
        /// </summary>
        public class TrivialFactory : BaseFactory
        {
            public TrivialFactory()
            {
            }

            public override bool SerialiseModelIndex()
            {
                return false;
            }

            public override int? GetIndexForModel(Type modelType)
            {
                return null;
            }

            public override object CreateDataStruct(int modelIndex)
            {
                return null;
            }
        }

        /// <summary>
        /// Serialized list of unit descriptions; registered as model index 1 in
        /// CommonResoucesFactory.
        /// </summary>
        protected class UnitDescriptionsContainer : IDataStruct
        {
            public UnitDescriptionData[] Units;

            public bool Serialize(IBinarySerializer stream)
            {
                stream.Add(ref Units);
                return true;
            }
        }

        /// <summary>
        /// Adapts Common.Descriptions to the provider interface that ResourceRequirements uses.
        /// </summary>
        public class DescriptionsWrapper : ResourceRequirements.IDescriptionsProvider
        {
            readonly Common.Descriptions mDescriptions;

            public DescriptionsWrapper(Common.Descriptions desc)
            {
                mDescriptions = desc;
            }

            public ResourceRequirements.IUnitDescription GetUnitDesc(short unitId)
            {
                // Builds a new wrapper on every call; the description itself is fetched from
                // mDescriptions.
                return new UnitDescriptionWrapper(mDescriptions.GetUnitDescription(unitId));
            }

            class UnitDescriptionWrapper : ResourceRequirements.IUnitDescription
            {
                readonly Common.UnitDescription mUnitDescription;

                public UnitDescriptionWrapper(Common.UnitDescription unitDescription)
                {
                    mUnitDescription = unitDescription;
                }

                public int DescriptionId { get { return mUnitDescription.DescriptionId; } }
                public string Name { get { return mUnitDescription.Name; } }
                /// <summary>
                /// The model path comes from the unit's skin data of kind Model.
                /// </summary>
                public string ModelPath { get { return mUnitDescription.GetSkinData(Common.UnitSkinDataKind.Model); } }
            }
        }

        /// <summary>
        /// Describes whole set of resources necessary to evaluate
        /// battle simulation with given heroes aggregate presence and
        /// heroes' experiences. Ordinary object for this type is a sort of
        /// vector:
        /// (1000, 2000) = 100% of heroes, 2000 ticks
        /// (500, 3500) = 50% of heroes, 3500 ticks
        /// (120, 3500) = 12% of heroes, 3500 ticks
        /// (80, 6000) = 8% of heroes, 6000 ticks
        /// </summary>
        public partial class ResourceRequirements
        {
            /// <summary>
            /// Requirements grouped by hero name and presence count; uses by casters that are not
            /// present go into mCommonRequirements.
            /// </summary>
            readonly Dictionary<HeroPresence, RequirementsList> mRequirements = new Dictionary<HeroPresence, RequirementsList>();
            readonly RequirementsList mCommonRequirements = new RequirementsList();

            public ResourceRequirements()
            {

            }

            /// <summary>
            /// Build requirements list from scratch by presence of heroes and their
            /// experiences.
            /// </summary>
            /// <param name="presentHeroes">Aggregation of presence heroes by unit id.</param>
            /// <param name="collector">Collector instance. Must contain use cases for any
            /// kind of present heroes.</param>
            public ResourceRequirements(IDictionary<short, int> presentHeroes, Common.ResourcesUsageCollector collector)
            {
                // Walks every collected resource and each caster that uses it, with the minimal
                // experiment number recorded for that caster.
                foreach (var resource in collector.EnumerateResources())
                {
                    var resourceInfo = resource.Resource;
                    foreach (var acquirerAndMinimalExperiment in resource.Enumerate())
                    {
                        var acquirer = acquirerAndMinimalExperiment.Key;
                        var experimentNumberForGivenAcquirer = acquirerAndMinimalExperiment.Value;

                        int presenceNumber;
                        // TryGetValue leaves presenceNumber at 0 for a caster missing from
                        // presentHeroes, which sends that use to the common list.
                        presentHeroes.TryGetValue(acquirer.CasterId, out presenceNumber);
                        var requirement = new Requirement(resourceInfo, new ExperimentSet(experimentNumberForGivenAcquirer));
                        // Example: presentHeroes {5: 3} puts a use by caster 5 under
                        // HeroPresence(name of unit 5, 3), while caster 7, absent from the map,
                        // goes to the common list.
                        if (presenceNumber > 0)
                        {
                            var name = collector.Descriptions.GetUnitDesc(acquirer.CasterId).Name;
                            var key = new HeroPresence(name, presenceNumber);
                            AddHeroRequirement(key, requirement);
                        }
                        else
                        {
                            AddCommonRequirement(requirement);
                        }
                    }
                }

                // Runs once, after every requirement has been added.
                Normalize();
            }
        }
    }
}
