using System;
using System.Collections.Generic;
using System.Runtime.CompilerServices;

namespace Shared.Battle.DebugBlueprints
{
	/// <summary>
	/// Rebuilds one kind of debug record from the wire; each record class holds its own.
	/// </summary>
	public abstract class AbstractDebugUniversalBlueprintConstructor
	{
		public abstract IDebugDataHandler Construct(BinarySerializer.IBinarySerializer saver);
	}

	/// <summary>
	/// A logic message carrying one debug record: its type, then its data. A reader picks the
	/// record's constructor by the type.
	/// </summary>
	public sealed class DebugUniversalBlueprint : LogicMessages.BlueprintMessage
	{
		private static Dictionary<DebugBlueprintType, AbstractDebugUniversalBlueprintConstructor> sConstructors;

		private IDebugDataHandler mData;

		public static DebugUniversalBlueprint Construct(IDebugDataHandler data)
		{
			var msg = Pool.ObjectPool<DebugUniversalBlueprint>.Allocate();
			msg.mData = data;
			return msg;
		}

		public IDebugDataHandler Data
		{
			get { return mData; }
		}

		/// <summary>
		/// The record as its executor reads it; the message itself goes back to the pool.
		/// </summary>
		public IDebugDataHandler SafeHandler
		{
			get { return mData; }
		}

		public DebugBlueprintType Type
		{
			get { return mData.Type; }
		}

		public override bool Serialize(BinarySerializer.IBinarySerializer saver)
		{
			int type = mData != null ? (int)mData.Type : -1;
			saver.Add(ref type);
			if (saver.isReader())
			{
				AbstractDebugUniversalBlueprintConstructor constructor;
				mData = Constructors.TryGetValue((DebugBlueprintType)type, out constructor) ? constructor.Construct(saver) : null;
				return mData != null;
			}
			return mData.Serialize(saver);
		}

		protected override void Collect()
		{
			mData = null;
		}

		/// <summary>
		/// The Constructor classes nested in the record classes of this assembly, by the type
		/// their record reports.
		/// </summary>
		private static Dictionary<DebugBlueprintType, AbstractDebugUniversalBlueprintConstructor> Constructors
		{
			get
			{
				if (sConstructors == null)
				{
					var constructors = new Dictionary<DebugBlueprintType, AbstractDebugUniversalBlueprintConstructor>();
					foreach (var type in typeof(DebugUniversalBlueprint).Assembly.GetTypes())
					{
						if (type.IsAbstract || !typeof(AbstractDebugUniversalBlueprintConstructor).IsAssignableFrom(type) || type.DeclaringType == null)
							continue;
						if (!typeof(IDebugDataHandler).IsAssignableFrom(type.DeclaringType) || type.DeclaringType.IsAbstract)
							continue;
						var record = (IDebugDataHandler)RuntimeHelpers.GetUninitializedObject(type.DeclaringType);
						constructors[record.Type] = (AbstractDebugUniversalBlueprintConstructor)Activator.CreateInstance(type, true);
					}
					sConstructors = constructors;
				}
				return sConstructors;
			}
		}
	}
}
