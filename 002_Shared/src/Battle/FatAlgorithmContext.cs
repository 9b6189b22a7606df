/*
 * Builds the execution context tree for fat algorithms. Each context links to its parent and
 * caches the topmost context when constructed. It answers ability-wide questions such as caster,
 * target, variables and runes by forwarding to that root's owner viewed as IRoot. It also keeps an
 * ordered list of dynamic data, filled from the static data's provider ids and read back by index
 * through GetDData, and it passes child registrations to its owner. RootStubContext copies a
 * context into a standalone root whose RootStub owner snapshots the original root's values, and
 * FatAlgorithmTest checks the Done, Cancel and Fail signals between a parent and a child.
 */
using System;
using System.Collections.Generic;
using System.Linq;

namespace Shared.Battle
{
  public partial class Trusted : Common
  {
    #region FatAlgorithmContext
    /// <summary>
    /// Контекст выполнения Algorihm
    /// </summary>
    [System.Runtime.InteropServices.Guid("F9756835-BECD-4C3A-8F24-98C2B33E77AE")]
    protected class FatAlgorithmContext : Algorithm, IDynamicData, IDDataRegistrator, IRoot, IFatAlgorithmContextProvider
    {
      private readonly IFatAlgorithmContextSData mStaticData;
      /// <summary>
      /// An entry's id is its position, so the order of appends fixes every id GetDData accepts.
      /// </summary>
      private readonly List<IDynamicData> mDynamicDataProviders = new List<IDynamicData>();

      private FatAlgorithmContext mParentContext;
      private FatAlgorithm mOwner;
      private FatAlgorithmContext mCachedRootContext;
      /// <summary>
      /// Null while the root has no owner or its owner isn't an IRoot; the IRoot properties below
      /// then throw.
      /// </summary>
      private IRoot mCachedIRoot;
      private IServerWorld mWorld;
      /// <summary>
      /// Read by child contexts: when set, the parent-context data they build is cloned.
      /// </summary>
      private bool mForceCloneDataSources = false;

      /// <summary>
      /// mParentContext is never assigned here, so the copy is its own root and, having no owner
      /// yet, starts with a null IRoot cache. Static data and world are shared with the source, and
      /// each dynamic data object is replaced by its Clone.
      /// </summary>
      protected FatAlgorithmContext(FatAlgorithmContext from)
        : base(null, null)
      {
        mCachedRootContext = GetRootContext();
        CacheIRoot();
        mStaticData = from.mStaticData;
        mWorld = from.mWorld;

        for (int i = 0; i < from.mDynamicDataProviders.Count; i++)
        {
          mDynamicDataProviders.Add(from.mDynamicDataProviders[i].Clone());
        }
      }

      /// <summary>
      /// Конструктор, использующийся средой-создателем алгоритмов.
      /// Restricted.
      /// </summary>
      [MainCtor]
      public FatAlgorithmContext(IFatAlgorithmContextSData staticData, IFatAlgorithmContextProvider dynamicData)
        : base(staticData, dynamicData)
      {
        mStaticData = staticData;
        // A provider whose DDataContext is null, like RootContextDataSource, makes this a root;
        // otherwise the world is inherited from the parent.
        mParentContext = dynamicData != null ? dynamicData.DDataContext : null;
        if (mParentContext != null)
        {
          mWorld = mParentContext.mWorld;
        }
        // Must follow the parent assignment; the IRoot cache reflects the root's owner as it is at
        // this moment.
        mCachedRootContext = GetRootContext();
        CacheIRoot();

        // Parent-context data takes the lowest ids. When that list is non-empty the parent is
        // dereferenced, so such static data needs a parent context.
        LoadExtDDataProvidersFromSDataLokingToParentContext();
      }

      FatAlgorithmContext IFatAlgorithmContextProvider.DDataContext
      {
        get { return this; }
      }

      /// <summary>
      /// Создает корневой контекст. Restricted.
      /// </summary>
      public static Trusted.FatAlgorithmContext CreateRootContext(AlgorithmID abilityContexId, IServerWorld world)
      {
        RootContextDataSource rtdds = new RootContextDataSource();
        // The data source reports no parent, which makes the result a root. The world is attached
        // after construction, and child contexts built later copy it from here.
        FatAlgorithmContext abilityContext = AlgoFactory.Instance.Build<FatAlgorithmContext>(abilityContexId, rtdds, false);
        abilityContext.mWorld = world;
        return abilityContext;
      }

      /// <summary>
      /// Корневой контекст не содержит Owner.
      /// </summary>
      public FatAlgorithm Owner
      {
        get { return mOwner; }
      }

      public IServerWorld World
      {
        get { return mWorld; }
      }

      public FatAlgorithmContext Parent
      {
        get { return mParentContext; }
      }

      public bool IsEditor
      {
        get { return false; }
      }

      public void Append<TDData>(TDData dData) where TDData : IDynamicData
      {
        DBG.Diagnostics.Assert(dData != null);
        mDynamicDataProviders.Add(dData);
      }

      /// <summary>
      /// Эта функция актуальна только для редактора и никакой функциональности компонентов не несёт.
      /// </summary>
      public void SetDDataRestriction(string guid, int restrictions)
      {
      }

      #region IRoot
      public int AbilityId
      {
        get { return mCachedIRoot.AbilityId; }
      }
      public IUnitProvider Caster
      {
        get { return mCachedIRoot.Caster; }
      }
      public IUniversalTargetProvider PrimalTarget
      {
        get { return mCachedIRoot.PrimalTarget; }
      }
      public IVariablesSet Variables
      {
        get { return mCachedIRoot.Variables; }
      }
      public IConstantsSet Constants
      {
        get { return mCachedIRoot.Constants; }
      }
      public IFunctionSet Functions
      {
        get { return mCachedIRoot.Functions; }
      }
      public IActiveRunes Runes
      {
        get { return mCachedIRoot.Runes; }
      }
      public bool IsAttack
      {
        get { return mCachedIRoot.IsAttack; }
      }
      public IUnitProviderWrapper FunctionContextTarget
      {
        get { return mCachedIRoot.FunctionContextTarget; }
      }
      public IAbilityFunctionContext FunctionContext
      {
        get { return mCachedIRoot.FunctionContext; }
      }
      #endregion

      /// <summary>
      /// Refreshes only this context's IRoot cache, read from the root's owner; other contexts keep
      /// what they cached until they re-cache.
      /// </summary>
      public void SetOwner(FatAlgorithm owner)
      {
        mOwner = owner;
        CacheIRoot();
      }

      private void CacheIRoot()
      {
        mCachedIRoot = mCachedRootContext.Owner as IRoot;
      }

      private void LoadExtDDataProvidersFromSDataLokingToParentContext()
      {
        foreach (AlgorithmID id in mStaticData.ContextDDataProvidersParentContext)
        {
          AppendDataSource(id, mParentContext.IsForceCloneDataSources());
        }
      }

      /// <summary>
      /// Current-context data is never cloned and takes ids after those added in the constructor.
      /// </summary>
      public void LoadExtDDataProvidersFromSDataLokingToCurrentContext()
      {
        foreach (AlgorithmID id in mStaticData.ContextDDataProvidersCurrentContext)
        {
          AppendDataSource(id, false);
        }
      }

      /// <summary>
      /// Builds the provider algorithm with this context as its data source and keeps only its
      /// DData. A null DData trips the assert and is still appended, so later ids don't shift.
      /// </summary>
      private void AppendDataSource(AlgorithmID provider, bool needClone)
      {
        DDataSource dds = AlgoFactory.Instance.Build<DDataSource>(provider, this, false);
        IDynamicData dynamicData = dds.DData;
        if (dynamicData == null)
        {
          DBG.Diagnostics.Assert(false, "Dinamic data is null.");
        }
        else if (needClone)
        {
          dynamicData = dynamicData.Clone();
        }
        this.Append(dynamicData);
      }

      public FatAlgorithmContext Root()
      {
        return mCachedRootContext;
      }

      /// <summary>
      /// Follows parent links upward: grandchild, then child, then root yields root, and a root
      /// yields itself.
      /// </summary>
      private FatAlgorithmContext GetRootContext()
      {
        FatAlgorithmContext rootContext = this;
        
        while (rootContext.mParentContext != null)
        {
          rootContext = rootContext.mParentContext;
        }

        return rootContext;
      }

      /// <summary>
      /// Returns the entry at position id cast to the requested type, or null. With 2 entries, id 2
      /// fails the range check and then the null check, asserting twice; id 1 of another type
      /// asserts once.
      /// </summary>
      public TDynamicData GetDData<TDynamicData>(int id) where TDynamicData : class, IDynamicData
      {
        TDynamicData ddata = null;
        if (id >= 0 && id < mDynamicDataProviders.Count)
        {
          ddata = mDynamicDataProviders[id] as TDynamicData;
        }
        else
        {
          DBG.Diagnostics.Assert(false, "Can't find dynamic data in type {0} at index {1}",
            (mOwner != null) ? mOwner.GetType().ToString() : "null", id);
        }
        DBG.Diagnostics.Assert(ddata != null, "Can't cast dynamic data in type \"{0}\" name \"{1}\" at index \"{2}\" ddata type \"{3}\"", 
          (mOwner != null) ? mOwner.GetType().ToString() : "null", (mOwner != null) ? mOwner.Name : "null", id, typeof(TDynamicData));
        return ddata;
      }

      /// <summary>
      /// Null and the owner itself are ignored; any other algorithm becomes a child of the owner,
      /// which must already be set.
      /// </summary>
      public void Registrate(FatAlgorithm algorithm)
      {
        if (algorithm != null && mOwner != algorithm)
        {
          mOwner.OnCreateFatChild(algorithm);
        }
      }

      public IDynamicData Clone()
      {
        global::Log.e("Clone method for Fat Algorithm Context is not implemented, return null");
        return null;
      }

      /// <summary>
      /// Returns a fresh root copied from sourceContext, whose RootStub owner was already started
      /// and ticked in the RootStubContext constructor.
      /// </summary>
      public static IFatAlgorithmContextProvider MakeRootStub(FatAlgorithmContext sourceContext)
      {
        RootStubContext rootStubCtx = new RootStubContext(sourceContext);
        return rootStubCtx;
      }

      public void SetForceCloneDataSources()
      {
        mForceCloneDataSources = true;
      }
      public bool IsForceCloneDataSources()
      {
        return mForceCloneDataSources;
      }

      /// <summary>
      /// Data objects that don't implement ITimeLine are skipped.
      /// </summary>
      public void ResetDDataStartTime(Time time)
      {
          for (int i = 0; i < mDynamicDataProviders.Count; i++)
          {
              ITimeLine il = mDynamicDataProviders[i] as ITimeLine;
              if (il != null)
              {
                  il.ResetStartTime(time);
              }
          }
      }

      /// <summary>
      /// Its null parent context is what makes CreateRootContext's result a root.
      /// </summary>
      [IgnoreStaticData]
      private class RootContextDataSource : Common.IDynamicData, IFatAlgorithmContextProvider
      {
        FatAlgorithmContext IFatAlgorithmContextProvider.DDataContext
        {
          get { return null; }
        }

        public IDynamicData Clone()
        {
          return null;
        }
      }
    }
    #endregion

    #region RootStub
    [IgnoreAlgorithm]
    protected class RootStubContext : FatAlgorithmContext
    {
      /// <summary>
      /// Start moves the stub from NewBorn to Setup, since CanStart is true by default. Tick then
      /// moves it to Alive and runs its empty Update, so the stub ends Alive.
      /// </summary>
      public RootStubContext(FatAlgorithmContext from) : base(from)
      {
        RootStub rootStubC = new RootStub(this, from);
        rootStubC.Start();
        rootStubC.Tick();
      }
    }

    [IgnoreAlgorithm]
    protected class RootStub : Trusted.FatAlgorithm, IRoot
    {
      private readonly int mAbilityId;
      protected readonly IUnitProvider mCaster;
      protected readonly UniversalTargetProviderWrapper mPrimalTarget;
      private readonly IVariablesSet mVariableSet;
      private readonly ConstantsSet mConstantsSet;
      private readonly IFunctionSet mFunctionSet;
      protected readonly IUnitProviderWrapper mFunctionContextTarget;
      private readonly IAbilityFunctionContext mFunctionContext;
      private readonly IActiveRunes mRunesData;
      private readonly bool mIsAttack;

      /// <summary>
      /// Snapshots the source root. Caster, variables, constants and functions are cloned, the
      /// primal target is rewrapped from its current Target, and the function context is cloned
      /// against the new context. Runes, IsAttack and the function context target are taken as they
      /// are, and name and start time come from the source root's owner.
      /// </summary>
      public RootStub(FatAlgorithmContext context, FatAlgorithmContext from)
        : base(context)
      {
        mAbilityId = from.AbilityId;
        mCaster = from.Caster.Clone() as IUnitProvider;
        mPrimalTarget = new UniversalTargetProviderWrapper(from.PrimalTarget.Target);
        mVariableSet = from.Variables.Clone();
        mConstantsSet = from.Constants.Clone();
        mFunctionSet = from.Functions.Clone();

        Name = from.Root().Owner.Name;

        mRunesData = from.Runes;
        mIsAttack = from.IsAttack;

        mLifeTimeProvider.SetStart(from.Root().Owner.StartTime);

        mFunctionContextTarget = from.FunctionContextTarget;
        mFunctionContext = from.FunctionContext.Clone(context);
      }

      int IRoot.AbilityId
      {
        get { return mAbilityId; }
      }
      IUnitProvider IRoot.Caster
      {
        get { return mCaster; }
      }
      IVariablesSet IRoot.Variables
      {
        get { return mVariableSet; }
      }
      IConstantsSet IRoot.Constants
      {
        get { return mConstantsSet; }
      }
      IFunctionSet IRoot.Functions
      {
        get { return mFunctionSet; }
      }
      IUnitProviderWrapper IRoot.FunctionContextTarget
      {
        get { return mFunctionContextTarget; }
      }
      IAbilityFunctionContext IRoot.FunctionContext
      {
        get { return mFunctionContext; }
      }
      IActiveRunes IRoot.Runes
      {
        get { return mRunesData; }
      }
      bool IRoot.IsAttack
      {
        get { return mIsAttack; }
      }

      /// <summary>
      /// Public, unlike the other IRoot members, which are reachable only through the interface.
      /// </summary>
      public IUniversalTargetProvider PrimalTarget
      {
        get { return mPrimalTarget; }
      }

      protected override void Update()
      {

      }
    }
    #endregion

    #region FatAlgorithmTest

    [IgnoreAlgorithm ]
    protected class FatAlgorithmTest : FatAlgorithm
    {
      public FatAlgorithmTest(IFatAlgorithmSData staticData, IFatAlgorithmContextProvider ddContextSource) 
        : base(staticData, ddContextSource)
      {

      }

      protected override void Update()
      {

      }

      /// <summary>
      /// Wraps the slot data in a debug action set owned by this algorithm and passes it with name
      /// to the two-argument overload. The set is returned so actions can be attached.
      /// </summary>
      protected ActionSets.DebugSlotActionSet CreateCustomSlotSignalPair(
        string name, 
        ActionSetsSData.SlotActionSetSData sdata)
      {
        ActionSets.DebugSlotActionSet actions = new ActionSets.DebugSlotActionSet(sdata, this);
        this.CreateCustomSlotSignalPair(name, actions);
        return actions;
      }

      /// <summary>
      /// Each case builds a fresh pair, because only the first end call on an algorithm takes
      /// effect. Done and Cancel must reach Slot1 only, and Failed must reach Slot2 only.
      /// </summary>
      private static void FatAlg_SlotSignalTest(UT.IUTest ut)
      {
        bool bCancelDone = false;
        bool bFail = false;
        FatAlgorithmTest algo = null;

        bCancelDone = false;
        bFail = false;
        algo = SlotSignalTest(
          delegate { bCancelDone = true; },
          delegate { bFail = true; });
        algo.Done();
        ut.Equal(bCancelDone, true);
        ut.Equal(bFail, false);

        bCancelDone = false;
        bFail = false;
        algo = SlotSignalTest(
          delegate { bCancelDone = true; },
          delegate { bFail = true; });
        algo.Cancel();
        ut.Equal(bCancelDone, true);
        ut.Equal(bFail, false);

        bCancelDone = false;
        bFail = false;
        algo = SlotSignalTest(
          delegate { bCancelDone = true; },
          delegate { bFail = true; });
        algo.Failed();
        ut.Equal(bCancelDone, false);
        ut.Equal(bFail, true);
      }

      /// <summary>
      /// Parent foo gets Slot1 for the child's Done and Cancel and Slot2 for its Fail, each entry
      /// naming id 0. bar is then registered and returned so the caller can end it.
      /// </summary>
      private static FatAlgorithmTest SlotSignalTest(
        System.Action slot1,
        System.Action slot2)
      {
        FatAlgorithmContext foocontext = CreateContext();
        FatAlgorithmSData fooSData = CreateFatSData();
        FatAlgorithmTest foo = new FatAlgorithmTest(fooSData, foocontext);

        ActionSetsSData.SlotActionSetSData slot1Data = new ActionSetsSData.SlotActionSetSData(VoidSerializer.Instance);
        slot1Data.Slots = new ActionSetsSData.SlotActionSetSData.SlotInfo[]
        {
          new ActionSetsSData.SlotActionSetSData.SlotInfo(ID<IFatAlgorithmSData>.DeserializeFrom(0), "Done"),
          new ActionSetsSData.SlotActionSetSData.SlotInfo(ID<IFatAlgorithmSData>.DeserializeFrom(0), "Cancel"),
        };
        ActionSets.DebugSlotActionSet slot1actions = foo.CreateCustomSlotSignalPair("Slot1", slot1Data);
        slot1actions.AddAction(new Actions.DebugAction(slot1));

        ActionSetsSData.SlotActionSetSData slot2Data = new ActionSetsSData.SlotActionSetSData(VoidSerializer.Instance);
        slot2Data.Slots = new ActionSetsSData.SlotActionSetSData.SlotInfo[]
        {
          new ActionSetsSData.SlotActionSetSData.SlotInfo(ID<IFatAlgorithmSData>.DeserializeFrom(0), "Fail"),
        };
        ActionSets.DebugSlotActionSet slot2actions = foo.CreateCustomSlotSignalPair("Slot2", slot2Data);
        slot2actions.AddAction(new Actions.DebugAction(slot2));

        FatAlgorithmContext barcontext = CreateContext();
        FatAlgorithmSData barSData = CreateFatSData();
        FatAlgorithmTest bar = new FatAlgorithmTest(barSData, barcontext);
        // Forwards to the owner of foo's context, which adds bar as a child and lets the custom
        // slots connect to it.
        foo.Context.Registrate(bar);
        
        return bar;
      }

      /// <summary>
      /// Empty provider lists build no data, and the source's null DDataContext makes each test
      /// context its own root.
      /// </summary>
      private static FatAlgorithmContext CreateContext()
      {
        TestContextDataSource ds = new TestContextDataSource();
        FatAlgorithmContextSData sdata = new FatAlgorithmContextSData(VoidSerializer.Instance);
        sdata.ContextDDataProvidersParentContext = new AlgorithmID[0];
        sdata.ContextDDataProvidersCurrentContext = new AlgorithmID[0];
        return new FatAlgorithmContext(sdata, ds);
      }

      /// <summary>
      /// No custom slots come from static data; the test adds them in code.
      /// </summary>
      private static FatAlgorithmSData CreateFatSData()
      {
        FatAlgorithmSData sdata = new FatAlgorithmSData(VoidSerializer.Instance);
        sdata.CustomSlots = new SlotSData[0];
        return sdata;
      }

      [IgnoreStaticData]
      private class TestContextDataSource : Common.IDynamicData, IFatAlgorithmContextProvider
      {
        FatAlgorithmContext IFatAlgorithmContextProvider.DDataContext
        {
          get { return null; }
        }

        public IDynamicData Clone()
        {
          return null;
        }
      }
    }

    #endregion
  }
}
