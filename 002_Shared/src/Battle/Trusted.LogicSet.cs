/*
 * Tracks what currently acts on one unit: its active logic impacts, its statuses, and the unit
 * parameters that must be told when an impact ends or is suppressed. A new impact is checked
 * against each active one through UnitRulesTable, which may reject it, remove older impacts, or
 * set up suppression in either direction. mSuppressors records who suppresses whom, so
 * RemoveImpact can lift suppression once the last suppressor is gone. The set implements IDSource,
 * numbering impact ids from its own counter. Statuses sit in a separate list searched by name,
 * tags, caster and id, and dispel requests end matching statuses through their own Cancel.
 */
using Shared;
using Shared.Battle;
using System;
using System.Collections.Generic;
using Shared.Pool;

namespace Shared.Battle
{
    public partial class Trusted : Common
    {
        protected class LogicSet : IDSource<LogicImpact>, IUnitLogicSet
        {
            private delegate Boolean StatusPredicate(BaseStatus status);

            /// <summary>
            /// Pre-incremented in GenNewId, so ids start at 1 and are unique only within this set.
            /// </summary>
            private int mIdForNextLogicImpact;
            private readonly IUnit mOwner;
            private readonly List<BaseStatus> mStatuses = new List<BaseStatus>();
            private readonly UnitRulesTable mRules;
            private readonly List<Trusted.LogicImpact> mImpacts = new List<Trusted.LogicImpact>();
            /// <summary>
            /// The key is a suppressed impact and the value lists the impacts suppressing it; the
            /// key stays suppressed while its list is non-empty.
            /// </summary>
            private readonly Dictionary<ID<LogicImpact>, List<ID<LogicImpact>>> mSuppressors = new Dictionary<ID<LogicImpact>, List<ID<LogicImpact>>>();
            private IServerWorld mWorld;
            private IUnitParameter<IStatusCheckParams> mStatusImmunity;
            /// <summary>
            /// Every parameter here receives Remove and Suppress calls for impact ids;
            /// mStatusImmunity is always the first entry.
            /// </summary>
            private readonly List<IUnitParameter> mUnitParameters = new List<IUnitParameter>();

            public LogicSet(IUnit owner, IServerWorld world)
            {
                mOwner = owner;
                mWorld = world;
                mRules = new UnitRulesTable(world.ImmutableRules);
                mStatusImmunity = new UnitParameter<IStatusCheckParams>();
                mUnitParameters.Add(mStatusImmunity);
            }

            #region Logic impacts
            int IDSource<LogicImpact>.GenNewId()
            {
                return ++mIdForNextLogicImpact;
            }

            public void SetStatusImmunity(ID<Trusted.LogicImpact> Id, IStatusCheckParams immunityParams)
            {
                mStatusImmunity.Push(Id, immunityParams);
            }

            /// <summary>
            /// With no immunity entries any status is allowed; otherwise a single matching entry
            /// blocks it.
            /// </summary>
            public bool CanApplyStatus(BattleTopology.PlayerRole casterRole, Common.IBaseStatusSData statusData)
            {
                if (!mStatusImmunity.HasValues)
                {
                    return true;
                }
                foreach (IStatusCheckParams immuneParam in mStatusImmunity.ActiveValues())
                {
                    if (IsImmune(casterRole, statusData, immuneParam))
                    {
                        return false;
                    }
                }
                return true;
            }

            /// <summary>
            /// An entry counts only if its State covers the caster's relation to the owner (All,
            /// Negative from an enemy, Positive from an ally). Then a name match or any shared flag
            /// bit makes the unit immune, as Flags 0b0110 against Tags 0b0100 does.
            /// </summary>
            private bool IsImmune(BattleTopology.PlayerRole casterRole, Common.IBaseStatusSData statusData, Common.IStatusCheckParams immuneParam)
            {
                Boolean hasName = false;
                Boolean hasFlags = false;
                if (immuneParam.State == StatusState.All
                   || (immuneParam.State == Common.StatusState.Negative && mWorld.Topology.IsEnemy(casterRole, mOwner.Role))
                   || (immuneParam.State == Common.StatusState.Positive && mWorld.Topology.IsAlly(casterRole, mOwner.Role)))
                {
                    hasName = immuneParam.HasName(statusData.Name);
                    hasFlags = (statusData.Flags & immuneParam.Tags) != 0;
                }
                return hasName || hasFlags;
            }

            /// <summary>
            /// Read-only preview of TryApplyImpact that changes nothing. The first Reject or
            /// PolymorphSpecial against any active impact is returned at once. ApplySuppressed is
            /// remembered, and every other rule, ApplyAndRejectPrimary included, ends as Apply
            /// here.
            /// </summary>
            public InteractionRule CanApplyImpact(LogicImpact impact)
            {
                if (impact == null)
                {
                    return InteractionRule.Reject;
                }
                bool shouldSuppressed = false;
                for (int i = mImpacts.Count, n = 0; n < i; ++n)
                {
                    InteractionRule rule = mRules.CanApplyRule(impact, mImpacts[n].Type);
                    switch (rule)
                    {
                        case InteractionRule.Reject:
                        case InteractionRule.PolymorphSpecial:
                            return rule;
                        case InteractionRule.ApplySuppressed:
                            shouldSuppressed = true;
                            break;
                    }
                }
                return (shouldSuppressed ? InteractionRule.ApplySuppressed : InteractionRule.Apply);
            }
            //возвращает ID созданного эффекта
            public ID<LogicImpact> TryApplyImpact(Trusted.LogicImpact impact)
            {
                // Expects a non-null impact; the three id lists are allocated only when some rule
                // needs them.
                List<ID<LogicImpact>> suppressorImpacts = null;
                List<ID<LogicImpact>> supressedImpacts = null;
                List<ID<LogicImpact>> rejectedImpacts = null;
                for (int i = mImpacts.Count, n = 0; n < i; ++n)
                {
                    InteractionRule rule = mRules.CanApplyRule(impact, mImpacts[n].Type);
                    switch (rule)
                    {
                        // Nothing has been recorded yet, so a Reject terminates the candidate and
                        // leaves the set unchanged.
                        case InteractionRule.Reject:
                            impact.Terminate();
                            return ID<LogicImpact>.Invalid;
                        case InteractionRule.ApplyAndRejectPrimary:
                            if (rejectedImpacts == null)
                            {
                                rejectedImpacts = new List<ID<LogicImpact>>();
                            }
                            rejectedImpacts.Add(mImpacts[n].Id);
                            break;
                        // Here an existing impact suppresses the candidate; in the
                        // ApplyAndSuppressPrimary case below it is the reverse, and the candidate
                        // suppresses the existing one.
                        case InteractionRule.ApplySuppressed:
                            if (suppressorImpacts == null)
                            {
                                suppressorImpacts = new List<ID<LogicImpact>>();
                            }
                            suppressorImpacts.Add(item: mImpacts[n].Id);
                            break;
                        case InteractionRule.ApplyAndSuppressPrimary:
                            if (supressedImpacts == null)
                            {
                                supressedImpacts = new List<ID<LogicImpact>>();
                            }
                            supressedImpacts.Add(mImpacts[n].Id);
                            break;
                    }
                }
                // The primaries it replaces are removed only once the whole scan has passed and
                // the candidate can activate, so a rejected candidate leaves them in place.
                if (!impact.CanActivate)
                {
                    impact.Terminate();
                    return ID<LogicImpact>.Invalid;
                }
                // RemoveImpact also drops each rejected impact's rule changes and lifts any
                // suppression it held, before the candidate's own rules are registered.
                for (int cnt = rejectedImpacts?.Count ?? 0, i = 0; i < cnt; ++i)
                {
                    RemoveImpact(impactId: rejectedImpacts[i]);
                }
                var impactID = new ID<LogicImpact>(source: this);
                impact.Activate(id: impactID);
                // Rule changes are registered even for a suppressed newcomer and then disabled
                // below, so EnableChanges in RemoveImpact can turn them back on later.
                mRules.Change(id: impactID, type: impact.Type, overrideRules: impact.RulesOverrides);
                mImpacts.Add(item: impact);
                if (suppressorImpacts != null)
                {
                    // Runs after Activate, so any entries pushed under impactID during activation
                    // are covered by the suppression.
                    NotifyAllParamsSupressImpact(impactID, true);
                    mSuppressors.Add(key: impactID, value: suppressorImpacts);
                    mRules.DisableChanges(id: impactID);
                }
                SuppressImpacts(idSuppressor: impactID, impacts: supressedImpacts);
                return impactID;
            }

            /// <summary>
            /// Each primary records the new id as one more suppressor, so a primary held by two
            /// suppressors stays suppressed until both are removed.
            /// </summary>
            private void SuppressImpacts(ID<LogicImpact> idSuppressor, List<ID<LogicImpact>> impacts)
            {
                if (impacts == null)
                {
                    return;
                }
                for (int cnt = impacts.Count, i = 0; i < cnt; ++i)
                {
                    ID<LogicImpact> impactID = impacts[i];
                    NotifyAllParamsSupressImpact(impactID, true);
                    mRules.DisableChanges(id: impactID);
                    List<ID<LogicImpact>> suppressors;
                    if (!mSuppressors.TryGetValue(key: impactID, value: out suppressors))
                    {
                        suppressors = new List<ID<LogicImpact>>();
                        mSuppressors.Add(key: impactID, value: suppressors);
                    }
                    suppressors.Add(item: idSuppressor);
                }
            }

            /// <summary>
            /// Returns false for Invalid or for an id not in the set. Teardown order: the
            /// parameters drop the impact's entries, its rule changes are removed, and then it is
            /// terminated and forgotten.
            /// </summary>
            public bool RemoveImpact(ID<LogicImpact> impactId)
            {
                if (impactId == ID<LogicImpact>.Invalid)
                {
                    return false;
                }
                int index = mImpacts.FindIndex((Trusted.LogicImpact v) => v.Id == impactId);
                if (index >= 0)
                {
                    Trusted.LogicImpact impact = mImpacts[index];
                    NotifyAllParamsRemoveImpact(impactId);
                    mRules.RemoveChanges(impactId);
                    impact.Terminate();
                    mImpacts.RemoveAt(index: index);
                    mSuppressors.Remove(key: impact.Id);
                    // Only the value lists change, not the dictionary, so enumerating it stays
                    // valid. If X is suppressed by [A, B], removing A leaves [B] and X stays
                    // suppressed; removing B empties the list and re-enables X. The emptied entry
                    // remains as a key.
                    foreach (KeyValuePair<ID<LogicImpact>, List<ID<LogicImpact>>> suppressorsPair in mSuppressors)
                    {
                        if (suppressorsPair.Value != null
                           && suppressorsPair.Value.RemoveAll((ID<LogicImpact> v) => v == impact.Id) > 0
                           && suppressorsPair.Value.Count == 0)
                        {
                            NotifyAllParamsSupressImpact(suppressorsPair.Key, false);
                            mRules.EnableChanges(suppressorsPair.Key);
                        }
                    }
                    return true;
                }
                return false;
            }
            #endregion

            #region Statuses
            /// <summary>
            /// Null is ignored, and the same status can be added more than once.
            /// </summary>
            public void AddStatus(BaseStatus status)
            {
                if (status != null)
                {
                    mStatuses.Add(item: status);
                }
            }

            /// <summary>
            /// Remove status from units logicset.
            /// </summary>
            public void RemoveStatus(BaseStatus status)
            {
                if (status != null)
                {
                    // List.Remove drops only the first occurrence of a status that was added
                    // twice.
                    mStatuses.Remove(status);
                }
            }

            /// <summary>
            /// With a valid casterId only that caster's statuses qualify and State is not
            /// consulted; otherwise State filters by the caster's relation to the owner. A
            /// qualifying status then matches by name or by tags.
            /// </summary>
            public Boolean HasStatus(IStatusCheckParams statusParams, ID<IEntity> casterId)
            {
                bool hasNoParams = !statusParams.HasNames && !statusParams.HasTags;
                for (int cnt = mStatuses.Count, i = 0; i < cnt; ++i)
                {
                    BaseStatus status = mStatuses[i];
                    if (casterId.IsValid) //if entityId is valid - need to ckeck owne
                    {
                        if (status.CasterId != casterId)
                        {
                            continue;
                        }
                    }
                    else if (statusParams.State != StatusState.All)
                    {
                        if (!(statusParams.State == Common.StatusState.Negative && mWorld.Topology.IsEnemy(status.CasterRole, mOwner.Role))
                           && !(statusParams.State == Common.StatusState.Positive && mWorld.Topology.IsAlly(status.CasterRole, mOwner.Role)))
                        {
                            continue;
                        }
                    }
                    if (hasNoParams)
                    {
                        return true; // if no names no tags - any even shared status
                    }
                    bool hasName = statusParams.HasName(status.Name);
                    bool hasFlags = status.HasTags(statusParams.Tags);
                    if (hasName || hasFlags)
                    {
                        return true;
                    }
                }
                return false;
            }

            /// <summary>
            /// Returns the first status with both this algorithm id and this caster; the caster
            /// comparison is exact, with no wildcard for an invalid casterId.
            /// </summary>
            public BaseStatus GetStatus(AlgorithmID id, ID<IEntity> casterId)
            {
                for (int cnt = mStatuses.Count, i = 0; i < cnt; ++i)
                {
                    BaseStatus status = mStatuses[i];
                    if (status.AlgorithmId == id)
                    {
                        if (status.CasterId == casterId)
                        {
                            return status;
                        }
                    }
                }
                return null;
            }

            public BaseStatus GetSharedStatus(int sharedStatusId, ID<IEntity> casterId)
            {
                // Negative ids return null without scanning.
                if (sharedStatusId < 0)
                {
                    return null;
                }
                for (int cnt = mStatuses.Count, i = 0; i < cnt; ++i)
                {
                    BaseStatus status = mStatuses[i];
                    if (status.SharedStatusId == sharedStatusId)
                    {
                        if (status.CasterId == casterId)
                        {
                            return status;
                        }
                    }
                }
                return null;
            }

            public BaseStatus GetStatus(ID<Algorithm> statusId)
            {
                for (int cnt = mStatuses.Count, i = 0; i < cnt; ++i)
                {
                    BaseStatus status = mStatuses[i];
                    if (status.StatusId == statusId)
                    {
                        return status;
                    }
                }
                return null;
            }

            /// <summary>
            /// Null or empty names give 0, as does a name no status has; only the first status with
            /// that exact name is read.
            /// </summary>
            public int GetStatusStackCount(String statusName)
            {
                if (string.IsNullOrEmpty(statusName))
                    return 0;
                for (int cnt = mStatuses.Count, i = 0; i < cnt; ++i)
                {
                    BaseStatus status = mStatuses[i];
                    if (status.Name == statusName)
                        return status.StackableState.CurStackCount;
                }
                return 0;
            }

            #region CancelStatus
            public void CancelStatus(Common.IStatusCheckParams statusParams, ID<Algorithm> callerStatusId)
            {
                // The calling status is excluded, so a dispel cannot cancel itself. Matches are
                // gathered into a pooled list first, so Cancel never runs while mStatuses is being
                // walked.
                List<BaseStatus> removingStatuses = GetStatuses(status => status.StatusId != callerStatusId && CanBeDispelled(status, statusParams));
                RemoveStatuses(removingStatuses);
                Pool.Lists<BaseStatus>.Free(ref removingStatuses);
            }

            /// <summary>
            /// Outside the State filter nothing is dispelled. A name match dispels even an
            /// undispellable status. Otherwise the status must be dispellable and either match a
            /// tag or face a request with no names and no tags, which dispels every dispellable
            /// status in range.
            /// </summary>
            private Boolean CanBeDispelled(BaseStatus status, IStatusCheckParams statusParams)
            {
                Boolean hasName = false;
                Boolean hasTag = false;
                if (statusParams.State == Common.StatusState.All
                   || (statusParams.State == Common.StatusState.Negative && mWorld.Topology.IsEnemy(status.CasterRole, mOwner.Role))
                   || (statusParams.State == Common.StatusState.Positive && mWorld.Topology.IsAlly(status.CasterRole, mOwner.Role)))
                {
                    hasName = statusParams.HasName(status.Name);
                    hasTag = status.HasTags(statusParams.Tags);
                }
                else
                {
                    return false;
                }

                if (hasName)
                {
                    return true;
                }
                Boolean isUndispellable = status.IsUndispellable();
                Boolean hasNoParams = !statusParams.HasNames && !statusParams.HasTags;
                return !isUndispellable && (hasNoParams || hasName || hasTag);
            }

            public void CancelAllStatuses(Boolean excludeAlwaysAlive)
            {
                // The cast gives the conditional operator a delegate type for the lambda; a null
                // predicate selects every status.
                List<BaseStatus> removingStatuses = GetStatuses(excludeAlwaysAlive ? status => !status.IsAlwaysAlive() : (StatusPredicate)null);
                RemoveStatuses(removingStatuses);
                Pool.Lists<BaseStatus>.Free(ref removingStatuses);
            }

            private void RemoveStatuses(List<BaseStatus> removing)
            {
                if (removing != null)
                {
                    foreach (BaseStatus status in removing)
                    {
                        status.Cancel();
                    }
                }
            }

            /// <summary>
            /// Returns null rather than an empty list when nothing matches; a non-null list comes
            /// from the pool, and callers give it back with Pool.Lists.Free.
            /// </summary>
            private List<BaseStatus> GetStatuses(StatusPredicate predicate)
            {
                List<BaseStatus> removing = null;
                for (int cnt = mStatuses.Count, i = 0; i < cnt; ++i)
                {
                    BaseStatus status = mStatuses[i];
                    if (predicate == null || predicate(status))
                    {
                        if (removing == null)
                        {
                            removing = Pool.Lists<BaseStatus>.Allocate();
                        }
                        removing.Add(item: status);
                    }
                }
                return removing;
            }
            #endregion

            /// <summary>
            /// Walks every registered parameter, mStatusImmunity included, so each drops the
            /// entries pushed under this id.
            /// </summary>
            private void NotifyAllParamsRemoveImpact(ID<LogicImpact> id)
            {
                for (int i = 0; i < mUnitParameters.Count; ++i)
                {
                    mUnitParameters[i].Remove(id);
                }
            }

            /// <summary>
            /// Sets or clears suppression of this id's entries on every registered parameter.
            /// </summary>
            private void NotifyAllParamsSupressImpact(ID<LogicImpact> id, Boolean suppressed)
            {
                for (int i = 0; i < mUnitParameters.Count; ++i)
                {
                    mUnitParameters[i].Suppress(id, suppressed);
                }
            }
            #endregion Statuses

            #region HelperMethods
            /// <summary>
            /// Unlike RemoveImpact, this does not clear suppression flags on the parameters; it
            /// notifies removal, drops rule changes and terminates.
            /// </summary>
            public void RemoveAllImpacts()
            {
                // Statuses are untouched, and mSuppressors is cleared as a whole instead of being
                // unwound list by list.
                for (int cnt = mImpacts.Count, i = 0; i < cnt; ++i)
                {
                    Trusted.LogicImpact impact = mImpacts[i];
                    NotifyAllParamsRemoveImpact(impact.Id);
                    mRules.RemoveChanges(impact.Id);
                    impact.Terminate();
                }
                mImpacts.Clear();
                mSuppressors.Clear();
            }

            /// <summary>
            /// Lazy iterator: mImpacts is read only as the caller enumerates, and its count is
            /// taken when enumeration starts. Both type and caster must match.
            /// </summary>
            public IEnumerable<Trusted.LogicImpact> ImpactsByCaster(ImpactType type, ID<IEntity> casterId)
            {
                var numImpacts = mImpacts.Count;
                var i = 0;

                while (i < numImpacts)
                {
                    var impact = mImpacts[i];

                    if (impact.Type == type && impact.CasterId == casterId)
                    {
                        yield return impact;
                    }
                    ++i;
                }
            }

            /// <summary>
            /// Null parameters are skipped; there is no duplicate check, so a parameter supplied
            /// twice receives every notification twice.
            /// </summary>
            public void AddUnitParamsFromProvider(ITrustedUnitParamsProvider handler)
            {
                foreach (IUnitParameter param in handler.Parameters())
                {
                    if (param == null)
                    {
                        continue;
                    }
                    mUnitParameters.Add(param);
                }
            }

            #endregion
            /// <summary>
            /// Restarts every status in list order; impacts are not touched.
            /// </summary>
            public void Revive()
            {
                for (int cnt = mStatuses.Count, i = 0; i < cnt; ++i)
                {
                    BaseStatus status = mStatuses[i];
                    status.Restart();
                }
            }
        }
    }
}
