/*
 * Debug and statistics triggers for the trusted battle simulation. Each trigger is ticked and
 * reads one kind of event from mWorld.EventManager for the current tick. Debug triggers then push
 * text and blueprints to subscribed player roles, while statistics triggers record Statistics
 * events into mWorld.StatEvents. Debug triggers derive from DebugEventTrigger, which keeps the
 * list of subscribed roles, and TriggerDebugSet subscribes, unsubscribes or resets a role across
 * the triggers it holds. The hero-filtered ChangeHP and ApplyStatus records written here are read
 * back through time windows by DebugDPSCalculationTrigger, to compute damage per second, and by
 * StatisticsKillingTrigger, to find assistants and award kill experience. HeroDps holds running
 * maxima of those rates with a dirty flag, so a DPS blueprint is sent only when a maximum rises.
 */
using System;
using System.Collections.Generic;
using System.Diagnostics;
using System.Net.Sockets;
using System.Linq;
using static Shared.Battle.BattleTopology;
using Geom2d;
using Shared.Battle;
using Shared.Battle.LogicMessages;
using Shared.Battle.DebugBlueprints;

namespace Shared.Battle
{
    public partial class Trusted : Common
    {
        #region Triggers for Debug

        /// <summary>
        /// Триггер используется для отображения дебаг инфо о контвернутом хиере
        /// </summary>
        protected partial class DebugControlledHeroDataTrigger : DebugEventTrigger
        {
            /// <summary>
            /// Writes the controlled hero's defense, attack, speed and ability stats as text
            /// entries under the "Data/" keys of the "ControlledHeroData" group for one role.
            /// Health is shown as current/max. If the id no longer resolves to a unit, nothing is
            /// written and the previous values are left untouched.
            /// </summary>
            private void sendActiveHeroDebug(BattleTopology.PlayerRole role, ID<IEntity> controlledHeroID)
            {
                IUnitImpl unit = mWorld.FindUnit(controlledHeroID);
                if (unit != null)
                {
                    mWorld.XDebug.SetText(role, "ControlledHeroData", "Data/Health", string.Format("{0}/{1}", unit.TrustedUnitDefense.Health, unit.TrustedUnitDefense.MaxHealth));
                    mWorld.XDebug.SetText(role, "ControlledHeroData", "Data/Regeneration", string.Format("{0}", unit.TrustedUnitDefense.HealthRegeneration));
                    mWorld.XDebug.SetText(role, "ControlledHeroData", "Data/Armor", string.Format("{0}", unit.TrustedUnitDefense.Armor));
                    mWorld.XDebug.SetText(role, "ControlledHeroData", "Data/MagicResistance", string.Format("{0}", unit.TrustedUnitDefense.MagicResistance));
                    mWorld.XDebug.SetText(role, "ControlledHeroData", "Data/AttackDamage", string.Format("{0}", unit.TrustedUnitAttack.AttackDamage));
                    mWorld.XDebug.SetText(role, "ControlledHeroData", "Data/CritChance", string.Format("{0}", unit.TrustedUnitAttack.CriticalStrikeChance));
                    mWorld.XDebug.SetText(role, "ControlledHeroData", "Data/CritDamage", string.Format("{0}", unit.TrustedUnitAttack.CriticalStrikeDamage));
                    mWorld.XDebug.SetText(role, "ControlledHeroData", "Data/ArmorPenetration", string.Format("{0}", unit.TrustedUnitAttack.ArmorPenetration));
                    mWorld.XDebug.SetText(role, "ControlledHeroData", "Data/LifeSteal", string.Format("{0}", unit.TrustedUnitDefense.LifeSteal));
                    mWorld.XDebug.SetText(role, "ControlledHeroData", "Data/SpellVamp", string.Format("{0}", unit.TrustedUnitDefense.SpellVamp));
                    mWorld.XDebug.SetText(role, "ControlledHeroData", "Data/AbilityPower", string.Format("{0}", unit.TrustedUnitAttack.AbilityPower));             
                    mWorld.XDebug.SetText(role, "ControlledHeroData", "Data/MagicPenetration", string.Format("{0}", unit.TrustedUnitAttack.MagicPenetration));
                    mWorld.XDebug.SetText(role, "ControlledHeroData", "Data/AttackSpeed", string.Format("{0}", unit.TrustedUnitSpeed.AttackSpeed));             
                    mWorld.XDebug.SetText(role, "ControlledHeroData", "Data/CooldownReduction", string.Format("{0}", unit.TrustedUnitAbility.CooldownReduction));  
                    mWorld.XDebug.SetText(role, "ControlledHeroData", "Data/Speed", string.Format("{0}", unit.TrustedUnitSpeed.Speed));  
                }
            }

            /// <summary>
            /// Writes the same stat set as sendActiveHeroDebug, but under "TargetData/" keys, so
            /// hero and target values share one group. It also adds a TargetName entry formatted as
            /// "name (id)" from the unit's description.
            /// </summary>
            private void sendTargetDebug(BattleTopology.PlayerRole role, ID<IEntity> targetID)
            {
                IUnitImpl unit = mWorld.FindUnit(targetID);
                if (unit != null)
                {
                    mWorld.XDebug.SetText(role, "ControlledHeroData", "TargetData/Health", string.Format("{0}/{1}", unit.TrustedUnitDefense.Health, unit.TrustedUnitDefense.MaxHealth));
                    mWorld.XDebug.SetText(role, "ControlledHeroData", "TargetData/Regeneration", string.Format("{0}", unit.TrustedUnitDefense.HealthRegeneration));
                    mWorld.XDebug.SetText(role, "ControlledHeroData", "TargetData/Armor", string.Format("{0}", unit.TrustedUnitDefense.Armor));
                    mWorld.XDebug.SetText(role, "ControlledHeroData", "TargetData/MagicResistance", string.Format("{0}", unit.TrustedUnitDefense.MagicResistance));
                    mWorld.XDebug.SetText(role, "ControlledHeroData", "TargetData/AttackDamage", string.Format("{0}", unit.TrustedUnitAttack.AttackDamage));
                    mWorld.XDebug.SetText(role, "ControlledHeroData", "TargetData/CritChance", string.Format("{0}", unit.TrustedUnitAttack.CriticalStrikeChance));
                    mWorld.XDebug.SetText(role, "ControlledHeroData", "TargetData/CritDamage", string.Format("{0}", unit.TrustedUnitAttack.CriticalStrikeDamage));
                    mWorld.XDebug.SetText(role, "ControlledHeroData", "TargetData/ArmorPenetration", string.Format("{0}", unit.TrustedUnitAttack.ArmorPenetration));
                    mWorld.XDebug.SetText(role, "ControlledHeroData", "TargetData/LifeSteal", string.Format("{0}", unit.TrustedUnitDefense.LifeSteal));
                    mWorld.XDebug.SetText(role, "ControlledHeroData", "TargetData/SpellVamp", string.Format("{0}", unit.TrustedUnitDefense.SpellVamp));
                    mWorld.XDebug.SetText(role, "ControlledHeroData", "TargetData/AbilityPower", string.Format("{0}", unit.TrustedUnitAttack.AbilityPower));
                    mWorld.XDebug.SetText(role, "ControlledHeroData", "TargetData/MagicPenetration", string.Format("{0}", unit.TrustedUnitAttack.MagicPenetration));
                    mWorld.XDebug.SetText(role, "ControlledHeroData", "TargetData/AttackSpeed", string.Format("{0}", unit.TrustedUnitSpeed.AttackSpeed));
                    mWorld.XDebug.SetText(role, "ControlledHeroData", "TargetData/CooldownReduction", string.Format("{0}", unit.TrustedUnitAbility.CooldownReduction));  
                    mWorld.XDebug.SetText(role, "ControlledHeroData", "TargetData/Speed", string.Format("{0}", unit.TrustedUnitSpeed.Speed));  

                    Common.UnitDescription unitDescription = mWorld.Descriptions.GetUnitDescription(unit.DescriptionId);
                    mWorld.XDebug.SetText(role, "ControlledHeroData", "TargetName", string.Format("{0} ({1})", unitDescription.Name, unit.Id));
                }
            }

        }

        /// <summary>
        /// Курсор для хранения меняющихся во времени значений
        /// Данные могут быть только прочтены снаружи, изменять их может только триггер, в котором используется данный класс
        /// </summary>
        public class HeroDps
        {
            /// <summary>
            /// Starts from all-zero maxima and folds the first sample in through Update. A new
            /// cursor is therefore dirty only if at least one rate is above zero; zero or negative
            /// samples leave every maximum at 0 and IsDirty false.
            /// </summary>
            public HeroDps(float shortOutgoingDps, float longOutgoingDps, float shortIncomingDps, float longIncomingDps)
            {
                Update(shortOutgoingDps, longOutgoingDps, shortIncomingDps, longIncomingDps);
            }

            /// <summary>
            /// Highest short-window outgoing rate seen since creation or the last Reset. The other
            /// three maxima follow the same rule for their own window and direction.
            /// </summary>
            public float MaxShortOutgoingDps { get; private set; }

            public float MaxLongOutgoingDps { get; private set; }

            public float MaxShortIncomingDps { get; private set; }

            public float MaxLongIncomingDps { get; private set; }

            /// <summary>
            /// Set when the last Update raised any maximum, or after Reset. Cleared by
            /// AfterSerialize, or by an Update that raises nothing.
            /// </summary>
            public bool IsDirty { get; private set; }

            /// <summary>
            /// Keeps running maxima and never lowers a value. Example: with MaxShortOutgoingDps at
            /// 10, a sample of 8 leaves it at 10, and if the other three also hold, IsDirty becomes
            /// false; a sample of 12 raises it to 12 and sets IsDirty true.
            /// </summary>
            public void Update(float shortOutgoingDps, float longOutgoingDps, float shortIncomingDps, float longIncomingDps)
            {
                float max1 = Math.Max(MaxShortOutgoingDps, shortOutgoingDps);
                float max2 = Math.Max(MaxLongOutgoingDps, longOutgoingDps);
                float max3 = Math.Max(MaxShortIncomingDps, shortIncomingDps);
                float max4 = Math.Max(MaxLongIncomingDps, longIncomingDps);

                // Compares against the old maxima before they are overwritten. As a result, an
                // Update that changes nothing also clears a dirty flag that is still pending.
                IsDirty = !(max1 == MaxShortOutgoingDps && max2 == MaxLongOutgoingDps && max3 == MaxShortIncomingDps && max4 == MaxLongIncomingDps);
                MaxShortOutgoingDps = max1;
                MaxLongOutgoingDps = max2;
                MaxShortIncomingDps = max3;
                MaxLongIncomingDps = max4;
            }

            /// <summary>
            /// Должно вызываться после сериализации в сообщение, 
            /// чтобы данные, еще не попавшие в сеть лишний раз не отправились бы позже
            /// </summary>
            public void AfterSerialize()
            {
                IsDirty = false;
            }

            public void Reset()
            {
                // Zeroes all maxima and forces IsDirty, so the cleared values count as a change to
                // be sent.
                MaxLongIncomingDps = MaxShortIncomingDps = MaxLongOutgoingDps = MaxShortOutgoingDps = 0f;
                IsDirty = true;
            }
        }

        /// <summary>
        /// Триггер используется для отображения вычисления урона/особого урона
        /// </summary>
        protected class DebugDPSCalculationTrigger : DebugEventTrigger
        {
            /// <summary>
            /// One cursor per hero id, created lazily by RecalcActiveHeroDPS. Keyed by hero, not by
            /// role; the entries for every hero of a role's set are dropped when that role
            /// unsubscribes.
            /// </summary>
            private Dictionary<ID<IEntity>, HeroDps> mHeroDps = new Dictionary<ID<IEntity>, HeroDps>();

            public DebugDPSCalculationTrigger(ITrustedWorldController world)
                : base(world)
            {
            }

            /// <summary>
            /// Resets the current hero's maxima, writes zeroed DPS texts and resends the cursor as
            /// a blueprint. Returns false when the role has no hero set, has no current hero, or
            /// has no cursor yet for that hero; the last case holds until a ChangeHP event has
            /// triggered a recalculation for it.
            /// </summary>
            public override bool ResetSubscription(BattleTopology.PlayerRole role)
            {
                HeroDps heroDpsCursor = null;
                var control = mWorld.ClientDB.GetPlayerRoleControlledHeroSet(role);
                if (control == null)
                {
                    Log.e("Cant find controlled heroSet for player {0}", role);
                    return false;
                }

                if (control.CurrentHero != null)
                {
                    if (mHeroDps.TryGetValue(control.CurrentHero.Id, out heroDpsCursor))
                    {
                        heroDpsCursor.Reset();
                        mWorld.XDebug.SetText(role, "ControlledHeroData", "Data/DPS", "0.0/0.0");
                        mWorld.XDebug.SetText(role, "ControlledHeroData", "Data/iDPS", "0.0/0.0");
                        return mWorld.SendBluePrint(role, DebugUniversalBlueprint.Construct(new HeroDPSDebugBlueprint(control.CurrentHero.Id, heroDpsCursor)));
                    }
                }
                else
                {
                    Log.e("Controlled hero not set for player role {0}", role);
                }

                return false;
            }

            /// <summary>
            /// Drops the cursors of every hero in the role's controlled set before removing the
            /// role, so a later subscription starts from fresh maxima.
            /// </summary>
            public override bool UnsubscribePlayerRole(PlayerRole role)
            {
                var control = mWorld.ClientDB.GetPlayerRoleControlledHeroSet(role);
                if (control == null)
                {
                    Log.e("Cant find controlled heroSet for player {0}", role);
                    return false;
                }

                foreach (var i in control.Enumerate())
                {
                    this.mHeroDps.Remove(i.Id);
                }
                return base.UnsubscribePlayerRole(role);
            }

            /// <summary>
            /// Passes each event straight to InvokeActions; Tick does not use the result.
            /// </summary>
            private bool PrepareAndInvoke(Trusted.Events.ChangeHPEvent evt)
            {
                return this.InvokeActions(evt);
            }

            /// <summary>
            /// Отправить клиенту dps
            /// </summary>
            protected bool InvokeActions(Events.ChangeHPEvent e)
            {
                // The event's content is never read. Any ChangeHP event triggers a recalculation
                // for every subscribed role's current hero.
                bool ret = true;

                if (e != null)
                {
                    foreach (var role in mSubscribedRoles)
                    {
                        ID<IEntity> heroId;
                        var heroDpsCursor = this.RecalcActiveHeroDPS(role, out heroId);
                        // Text and blueprint go out only when a maximum rose, so repeated events
                        // at a steady rate send nothing.
                        if (heroDpsCursor != null && heroDpsCursor.IsDirty)
                        {
                            mWorld.XDebug.SetText(role, "ControlledHeroData", "Data/DPS", string.Format("{0:0.0}/{1:0.0}", heroDpsCursor.MaxShortOutgoingDps, heroDpsCursor.MaxLongOutgoingDps));
                            mWorld.XDebug.SetText(role, "ControlledHeroData", "Data/iDPS", string.Format("{0:0.0}/{1:0.0}", heroDpsCursor.MaxShortIncomingDps, heroDpsCursor.MaxLongIncomingDps));
                            // Once a send returns false, the && short-circuits and SendBluePrint
                            // is not called again for the remaining roles in this call. Their text
                            // entries above are still updated.
                            ret = ret && mWorld.SendBluePrint(role, DebugUniversalBlueprint.Construct(new HeroDPSDebugBlueprint(heroId, heroDpsCursor)));
                        }
                    }
                }

                return ret;
            }

            /// <summary>
            /// Overrides the base per-role Tick, so tick(role) is not used here. The DPS work runs
            /// once for each ChangeHP event of this tick.
            /// </summary>
            public override void Tick()
            {
                foreach (var evt in mWorld.EventManager.Events<Events.ChangeHPEvent>())
                {
                    PrepareAndInvoke(evt);
                }
            }

            /// <summary>
            /// Пересчитывает урон героя, только для текущего героя
            /// </summary>
            /// <param name="role">Роль игрока</param>
            /// <param name="heroId">Id героя</param>
            private HeroDps RecalcActiveHeroDPS(PlayerRole role, out ID<IEntity> heroId)
            {
                HeroDps dps = null;
                // When the hero set or current hero is missing, heroId stays Invalid and the
                // method returns null.
                heroId = ID<IEntity>.Invalid;

                var control = mWorld.ClientDB.GetPlayerRoleControlledHeroSet(role);
                if (control == null)
                {
                    Log.e("Cant find controlled heroSet for player {0}", role);
                }
                else if (control.CurrentHero == null)
                {
                    Log.e("Controlled hero not set for player role {0}", role);
                }
                else
                {
                    heroId = control.CurrentHero.Id;

                    // Each of the four rates is the negation of CalcHeroDps's result. Example:
                    // damage entries summing to -300 over a 5-second window give -60 from
                    // CalcHeroDps and a stored rate of 60. The -1 returned for a null event
                    // becomes 1.
                    float shortOutgoingDps = -CalcHeroDps(heroId, mWorld.MissionConstants.ShortDPSCounter, DPS_TYPE.TYPE_OUTGOING);
                    float longOutgoingDps = -CalcHeroDps(heroId, mWorld.MissionConstants.LongDPSCounter, DPS_TYPE.TYPE_OUTGOING);
                    float shortIncomingDps = -CalcHeroDps(heroId, mWorld.MissionConstants.ShortDPSCounter, DPS_TYPE.TYPE_INCOMING);
                    float longIncomingDps = -CalcHeroDps(heroId, mWorld.MissionConstants.LongDPSCounter, DPS_TYPE.TYPE_INCOMING);

                    // The first sample for a hero creates and stores its cursor; later samples
                    // fold into the stored one through Update.
                    if (mHeroDps.TryGetValue(heroId, out dps))
                    {
                        dps.Update(shortOutgoingDps, longOutgoingDps, shortIncomingDps, longIncomingDps);
                    }
                    else
                    {
                        dps = new HeroDps(shortOutgoingDps, longOutgoingDps, shortIncomingDps, longIncomingDps);
                        mHeroDps.Add(heroId, dps);
                    }
                }

                return dps;
            }
            /// <summary>
            /// Sums ChangeHP of damage statistics events newer than TickStart minus dt. The hero is
            /// matched as target for incoming damage or as owner for outgoing damage, and the sum
            /// is divided by the window length in seconds. A null entry asserts and returns -1 at
            /// once, ignoring the partial sum.
            /// </summary>
            private float CalcHeroDps(ID<IEntity> hero, DeltaTime dt, DPS_TYPE type)
            {
                int dmg = 0;
                var enumerator = mWorld.StatEvents.EnumerateLatestEvents<Statistics.ChangeHPEvent>(Statistics.EventType.ChangeHP, mWorld.TickStart - dt);
                foreach (var i in enumerator)
                {
                    if (i == null)
                    {
                        DBG.Diagnostics.Assert(false, "Event is null");
                        return -1f;
                    }

                    if (i.isDamage)
                    {
                        // проверяем direction, для входящего - цель, для исходящего - создатель
                        if ((type == DPS_TYPE.TYPE_INCOMING && i.TargetId == hero) || (type == DPS_TYPE.TYPE_OUTGOING && i.OwnerId == hero))
                        {
                            dmg += i.ChangeHP;
                        }
                    }
                }

                // dmg is an int sum; the float cast keeps the fraction. A window of zero seconds
                // would give an infinite or NaN rate.
                return dmg / (float)dt.Seconds;
            }
            /// <summary>
            /// Selects which id of a ChangeHP statistics event is compared with the hero.
            /// </summary>
            private enum DPS_TYPE
            {
                TYPE_INCOMING,
                TYPE_OUTGOING
            }

        }

        /// <summary>
        /// Триггер используется для отображения дебаг инфо о создании юнита
        /// </summary>
        protected class DebugEventCreationTrigger : DebugEventTrigger
        {
            public DebugEventCreationTrigger (ITrustedWorldController world) : base (world)
            {
            }

            private bool PrepareAndInvoke (Events.CreationEvent evt)
            {
                return this.InvokeActions(evt);
            }

            /// <summary>
            /// Clears the "Level" property from all entities for this role before unsubscribing,
            /// since InvokeActions stores it per spawned unit.
            /// </summary>
            public override bool UnsubscribePlayerRole (PlayerRole role)
            {
                mWorld.XDebug.RemoveAllEntitiesProperty(role, "Level");

                return base.UnsubscribePlayerRole(role);
            }

            /// <summary>
            /// Отправить клиенту информацию о создании юнита
            /// </summary>
            protected bool	InvokeActions (Events.CreationEvent e)
            {
                bool ret = true;

                if (e != null) 
                {
					foreach (var role in mSubscribedRoles)
                    {
                        // Each subscribed role gets a spawn blueprint with the unit's id and
                        // level, plus a Level entity property. After a failed send the && stops
                        // further blueprints, but SetEntityProperty still runs for each remaining
                        // role.
                        ret = ret && mWorld.SendBluePrint(role, DebugUniversalBlueprint.Construct(new UnitSpawnedDebugBlueprint(e.TargetId, e.Level)));
                        mWorld.XDebug.SetEntityProperty(role, e.TargetId, "Level", e.Level.ToString());
                    }
                }

                return ret;
            }

            /// <summary>
            /// Handles every CreationEvent of the tick; the per-event result is discarded.
            /// </summary>
            public override void	Tick ()
            {
                foreach (var evt in mWorld.EventManager.Events<Events.CreationEvent>()) 
                {
                    this.PrepareAndInvoke(evt);
                }
            }
        }

        /// <summary>
        /// Триггер используется для отображения дебаг инфо о разрушении юнита
        /// </summary>
        protected class DebugEventDestroyTrigger : DebugEventTrigger
        {
            public DebugEventDestroyTrigger (ITrustedWorldController world) : base (world)
            {
            }

            private bool PrepareAndInvoke (Events.KillingEvent evt)
            {
                return InvokeActions(evt);
            }

            /// <summary>
            /// Отправить клиенту информацию об убийстве юнита
            /// </summary>
            protected bool	InvokeActions (Events.KillingEvent e)
            {
                bool ret = true;

                if (e != null) 
                {
                    foreach (var role in mSubscribedRoles)
                    {
                        // Only the target id travels in the kill blueprint. A failed send stops
                        // blueprints for the remaining roles through &&.
                        ret = ret && mWorld.SendBluePrint(role, DebugUniversalBlueprint.Construct(new UnitKilledDebugBlueprint(e.TargetId)));
                    }
                }

                return ret;
            }

            public override void	Tick ()
            {
                // Handles every KillingEvent of the tick; the per-event result is discarded.
                foreach (var evt in mWorld.EventManager.Events<Events.KillingEvent>()) 
                {
                    this.PrepareAndInvoke(evt);
                }
            }
        }

        /// <summary>
        /// Базовый класс для всех дебаг триггеров
        /// </summary>
        protected abstract class DebugEventTrigger : Trigger, IDebugTrigger
        {
            #region member vars
            /// <summary>
            /// Roles that receive this trigger's output. SubscribePlayerRole keeps the list free of
            /// duplicates.
            /// </summary>
            protected List<BattleTopology.PlayerRole> mSubscribedRoles = new List<BattleTopology.PlayerRole>();
            #endregion

            #region methods

            public DebugEventTrigger(ITrustedWorldController world)
                : base(world)
            {
            }

            #region IDebugTrigger Members
            /// <summary>
            /// Adds the role once; returns false for a role already subscribed.
            /// </summary>
            public virtual bool SubscribePlayerRole(BattleTopology.PlayerRole role)
            {
                if (!mSubscribedRoles.Contains(role))
                {
                    mSubscribedRoles.Add(role);
                    return true;
                }

                return false;
            }

            /// <summary>
            /// Returns false when the role was not subscribed.
            /// </summary>
            public virtual bool UnsubscribePlayerRole(BattleTopology.PlayerRole role)
            {
                if (mSubscribedRoles.Contains(role))
                {
                    return mSubscribedRoles.Remove(role);
                }

                return false;
            }

            /// <summary>
            /// Сброс подписки.
            /// </summary>
            public virtual bool ResetSubscription(PlayerRole role)
            {
                // The default has nothing to reset and reports success, so RefreshSubscription
                // only stops on triggers that override this method.
                return true;
            }
            #endregion

            #region Trigger Members

            public override bool Start()
            {
                return true;
            }

            /// <summary>
            /// The base loop calls tick(role) once per subscribed role. The debug triggers in this
            /// file override Tick itself and work per event instead.
            /// </summary>
            public override void Tick()
            {
                foreach (var role in mSubscribedRoles)
                {
                    tick(role);
                }
            }

            protected virtual void tick(BattleTopology.PlayerRole role)
            {
            }
            #endregion
            #endregion
        }
        #endregion

        #region Trigger for Debug
        protected class TriggerDebugSet : TriggerSet
        {
            public TriggerDebugSet()
            {
            }

            /// <summary>
            /// Subscribes the role to each trigger in mTriggers. Returns false at the first entry
            /// that is not an IDebugTrigger, leaving earlier entries subscribed and later ones
            /// untouched. The per-trigger result, such as false for a duplicate, is ignored.
            /// </summary>
            public bool Subscribe(PlayerRole role)
            {
                foreach (var pair in mTriggers)
                {
                    IDebugTrigger dt = pair.Value as IDebugTrigger;
                    if (dt == null)
                    {
                        return false;
                    }
                    else
                    {
                        dt.SubscribePlayerRole(role);
                    }
                }
                return true;
            }

            /// <summary>
            /// Mirrors Subscribe: it stops with false at the first non-debug entry, and earlier
            /// entries stay unsubscribed.
            /// </summary>
            public bool Unsubscribe(PlayerRole role)
            {
                foreach (var pair in mTriggers)
                {
                    IDebugTrigger dt = pair.Value as IDebugTrigger;
                    if (dt == null)
                    {
                        return false;
                    }

                    dt.UnsubscribePlayerRole(role);
                }

                return true;
            }

            /// <summary>
            /// Обновляет состояние подписки на все дебажные триггеры для роли.
            /// </summary>
            public bool RefreshSubscription<TType>(PlayerRole role) where TType : class, IDebugTrigger
            {
                // Unlike Subscribe, entries not of TType are skipped rather than failing. The
                // first ResetSubscription that returns false ends the loop, so later triggers of
                // that type are not reset.
                foreach (var pair in mTriggers)
                {
                    TType tr = pair.Value as TType;
                    if (tr == null)
                    {
                        continue;
                    }

                    if (!tr.ResetSubscription(role))
                    {
                        return false;
                    }
                }

                return true;
            }
        }
        #endregion //Trigger for Debug

        #region Triggers

        /// <summary>
        /// Two-state trigger. While waitForRespawn is false it processes KillingEvents; while true
        /// it processes CreationEvents and tries to hand the created unit to its role's controlled
        /// hero set.
        /// </summary>
        protected class HeroDieTrigger : Trigger
        {
            const int INVALID_HERO_INDEX = -1;
            /// <summary>
            /// Each event in a tick overwrites this flag, so the last event processed decides the
            /// next state.
            /// </summary>
            bool waitForRespawn = false;

            public HeroDieTrigger(ITrustedWorldController world)
                : base(world)
            {
            }

            public override bool Start()
            {
                return true;
            }

            public override void Tick()
            {
                if (waitForRespawn)
                {
                    foreach (var evt in mWorld.EventManager.Events<Events.CreationEvent>())
                    {
                        waitForRespawn = this.ProcessCreation(evt);
                    }
                }
                else
                {
                    foreach (var evt in mWorld.EventManager.Events<Events.KillingEvent>())
                    {
                        waitForRespawn = this.ProcessKilling(evt);
                    }
                }
            }

            /// <summary>
            /// Returns true, which keeps the trigger waiting, when AssumeControl refuses the
            /// created unit. A successful take-over ends the wait.
            /// </summary>
            private bool ProcessCreation(Events.CreationEvent creationEvent)
            {
                IUnitImpl creation = mWorld.FindUnit(creationEvent.TargetId);
                ControllableHeroes heroSet = mWorld.ClientDB.GetPlayerRoleControlledHeroSet(creation.Role);
                return !heroSet.AssumeControl(creation);
            }

            /// <summary>
            /// Returns false, so a killing event leaves the trigger in the state that watches
            /// killings.
            /// </summary>
            private bool ProcessKilling(Events.KillingEvent killEvent)
            {
                return false;
            }
        }

        /// <summary>
        /// Триггер собирает статистику наложения статусов героями.
        /// </summary>
        protected class StatisticsApplyStatusTrigger : Trigger
        {
            public StatisticsApplyStatusTrigger(ITrustedWorldController world)
                : base(world)
            {
            }

            public override bool Start()
            {
                return true;
            }

            /// <summary>
            /// Turns each ApplyStatusEvent whose affector is a hero into a
            /// Statistics.ApplyStatusEvent stamped with TickStart. The record stores both sides'
            /// role and class, so readers such as FindKillerAndAssistants can filter by team and
            /// class from the record alone.
            /// </summary>
            public override void Tick()
            {
                foreach (var evt in mWorld.EventManager.Events<Events.ApplyStatusEvent>())
                {
                    // Нужно создавать только события, в которых участвуют юниты, поэтому игнорируем, если source это не юнит
                    IUnitImpl unit = mWorld.FindUnit(evt.AffectorId);
                    // A missing affector or target asserts, and the event is skipped without a
                    // record.
                    if (unit == null)
                    {
                        DBG.Diagnostics.Assert(false, "Affector is null, Id: {0}", evt.AffectorId);
                        continue;
                    }

                    // Events from non-hero sources produce no statistics.
                    if (!unit.ClassType.Matches(UnitClassType.Hero, false))
                    {
                        continue;
                    }

                    var targetUnit = mWorld.FindUnit(evt.TargetId);
                    if (targetUnit == null)
                    {
                        DBG.Diagnostics.Assert(false, "Target is null, Id: {0}", evt.TargetId);
                        continue;
                    }

                    var targetClass = targetUnit.ClassType;
                    mWorld.StatEvents.AddEvent(new Statistics.ApplyStatusEvent(evt.AffectorId, unit.Role, unit.ClassType
                        , evt.TargetId, targetUnit.Role, targetClass, mWorld.TickStart));        
                }
            }
        }

        /// <summary>
        /// Records ChangeHP events caused by heroes as Statistics.ChangeHPEvent entries.
        /// CalcHeroDps and the damage pass of FindKillerAndAssistants read these records back.
        /// </summary>
        protected class StatisticsChangeHPTrigger : Trigger
        {
            public StatisticsChangeHPTrigger(ITrustedWorldController world)
                : base(world)
            {
            }

            public override bool Start()
            {
                return true;
            }

            public override void Tick()
            {
                foreach (var evt in mWorld.EventManager.Events<Events.ChangeHPEvent>())
                {
                    // Нужно создавать только события, в которых участвуют юниты, поэтому игнорируем, если source это не юнит
                    var unit = mWorld.FindUnit(evt.AffectorId);
                    if (unit == null)
                    {
                        DBG.Diagnostics.Assert(false, "Affector is null, Id: {0}", evt.AffectorId);
                        continue;
                    }

                    if (!unit.ClassType.Matches(UnitClassType.Hero, false))
                    {
                        continue;
                    }

                    var targetUnit = mWorld.FindUnit(evt.TargetId);
                    if (targetUnit == null)
                    {
                        DBG.Diagnostics.Assert(false, "Target is null, Id: {0}", evt.TargetId);
                        continue;
                    }
                    // isBoss is true only for a Neutral target whose Tag contains "Roshan"; every
                    // other target is recorded with false.
                    bool isBoss = targetUnit.ClassType.Matches(UnitClassType.Neutral, false) && targetUnit.Tag.Contains("Roshan");
                    var targetClass = targetUnit.ClassType;
                    mWorld.StatEvents.AddEvent(new Statistics.ChangeHPEvent(evt.AffectorId, unit.Role, unit.ClassType
                        , evt.TargetId, targetUnit.Role, targetClass, mWorld.TickStart, evt.ChangeHP, 0, isBoss));
                }
            }
        }

        protected partial class StatisticsKillingTrigger : Trigger
        {
            /// <summary>
            /// Set in the constructor when the serial-killing coefficient table has any entries. It
            /// enables the serial coefficient step in GetKillExperience.
            /// </summary>
            bool mReduceSerialKillingExp = false; // Уменьшать ли опыт за использование механники Serial Killing
            /// <summary>
            /// In this file it only feeds the check that sets mReduceSerialKillingExp.
            /// </summary>
            int mSerialKillingSequence = 0; // На скольки летали действует механника Serial Killing

            /// <summary>
            /// Limit passed to TryAddMemberAndCheckMaxHeroCounts during every assistant search.
            /// </summary>
            int mMaxHeroesInTeam = 3;
                                  
            /// <summary>
            /// Банда убийц-ассистентов. Тех кто убил и помог убить юнита
            /// </summary>
            private List<GangMember> mBand = new List<GangMember>();

            public StatisticsKillingTrigger(ITrustedWorldController world)
                : base(world)
            {
                mSerialKillingSequence = mWorld.MissionConstants.SerialKilling.GetSerialCoeffsCount;
                mReduceSerialKillingExp = mSerialKillingSequence > 0;
            }

            public override bool Start()
            {
                return true;
            }

            public override void Tick()
            {
                foreach (var evt in mWorld.EventManager.Events<Events.KillingEvent>())
                {
                    this.ProcessKilling(evt);
                }
            }

            /// <summary>
            /// For each kill, rebuilds the band, computes experience, then emits statistics. The
            /// band is cleared first, so an early return never leaves stale members. Kills within
            /// one team give no statistics, and neither do kills where the killer or target can't
            /// be found; the latter also assert.
            /// </summary>
            private void ProcessKilling(Events.KillingEvent killEvent)
            {
                mBand.Clear();

                var killer = mWorld.FindUnit(killEvent.AffectorId);
                var target = mWorld.FindUnit(killEvent.TargetId);
                if (killer == null)
                {
                    DBG.Diagnostics.Assert(false, "Killer is null, Id: {0}", killEvent.AffectorId);
                    return;
                }
                if (target == null)
                {
                    DBG.Diagnostics.Assert(false, "Target is null, Id: {0}", killEvent.TargetId);
                    return;
                }
                if (target.Role.TeamId == killer.Role.TeamId)
                {
                    return;
                }

                this.FindKillerAndAssistants(killer, target);

                // Experience is computed after the band is built because the minion rule below
                // reads the band.
                int killExp = GetKillExperience(killer, target);
                AddStatistics(target, killExp);
            }

            /// <summary>
            /// Высчитывает опыт, который нужно добавить за убийство
            /// </summary>
            /// <param name="killer">Убийца, кто сделал последний удар</param>
            /// <param name="target">Жертва, умертвленый юнит</param>
            /// <returns>Добавляемый экспириенс</returns>
            private int GetKillExperience(IUnitImpl killer, IUnitImpl target)
            {
                int killerTeam = killer.Role.TeamId;

                // Starts from the target's BaseDeathExp. Hero and minion targets then adjust this
                // value; other classes keep it unchanged.
                int exp = target.TrustedUnitParams.BaseDeathExp;

                if (target.ClassType.Matches(UnitClassType.Hero, false))
                {
                    // коэфф выравнивания по разнице уровней команд

                    Common.SummaryTeamStatisticsInfo targetTeamStat = mWorld.StatSummary.GetSummaryTeam(target.Role);
                    Common.SummaryTeamStatisticsInfo killerTeamStat = mWorld.StatSummary.GetSummaryTeam(killer.Role);

                    // Level-gap adjustment, positive when the victim's team is ahead. Example: exp
                    // 200, coefficient 0.5, victim team level 6, killer team level 4 and MaxLevel
                    // 20 give 200*0.5*2/20 = 10, so exp becomes 210; the reversed gap gives -10
                    // and exp 190. The int cast drops any fraction toward zero.
                    int add = (int)(exp * mWorld.MissionConstants.HeroKillBallanceCoefficient * (targetTeamStat.Level - killerTeamStat.Level) / mWorld.MissionConstants.TeamProgress.MaxLevel);

                    exp += add;

                    if (mReduceSerialKillingExp)
                    {
                        // The serial count is looked up for the victim's team. Its coefficient
                        // scales the already-adjusted exp, which the int cast truncates again.
                        var serialKillCount = GetSerialKillingCount(target.Role.TeamId);
                        float serialCoefficient = mWorld.MissionConstants.SerialKilling.GetCoefficient(serialKillCount);
                        exp = (int)(exp * serialCoefficient);
                    }
                }


                // A minion kill keeps its experience only if HeroesInBandCount is non-zero or a
                // living hero of the killer's team is within AssistanceRadiusToGiveExp of the
                // target's position. Otherwise exp becomes 0.
                if (target.ClassType.Matches(UnitClassType.Minion, false))
                {
                    // нету никаких героев ИЗ КОМАНДЫ КОТОРАЯ ПОЛУЧИТ ЭКСПИРИЕНС радом 
                    if (HeroesInBandCount() == 0 &&
                        (!HasAliveTeammateHeroInRegion(killerTeam, new Circle(target.Position, mWorld.MissionConstants.AssistanceRadiusToGiveExp))))
                    {
                        exp = 0;
                    }
                }

                return exp;
            }

            /// <summary>
            /// Emits one statistics event per band member, each stamped with TickStart and carrying
            /// the member's IsDirect flag. The killer gets a KillEvent carrying killExp, while an
            /// assistant gets an AssistEvent with no experience. Members with any other role
            /// produce nothing. The band is cleared afterwards.
            /// </summary>
            private void AddStatistics(IUnitImpl target, int killExp)
            {
                int num = mBand.Count;
                for (int i = 0; i < num; ++i)
                {
                    GangMember member = mBand[i];
                    IUnitImpl unit = member.Unit;
                    
                    switch (member.Role)
                    {
                        case GangMember.GangRole.Killer:
                            Statistics.KillEvent killEvent = new Statistics.KillEvent(unit.Id, unit.Role, unit.ClassType
                                , target.Id, target.Role, target.ClassType, mWorld.TickStart, killExp, member.IsDirect);
                            mWorld.StatEvents.AddEvent(killEvent);
                            break;
                        case GangMember.GangRole.Assistent:
                            Statistics.AssistEvent assistEvent = new Statistics.AssistEvent(unit.Id, unit.Role, unit.ClassType
                            ,target.Id, target.Role, target.ClassType, mWorld.TickStart, member.IsDirect);
                        mWorld.StatEvents.AddEvent(assistEvent);
                            break;
                    }
                }

                mBand.Clear();
            }

            /// <summary>
            /// Ищет присутствующих в убийстве юнитов
            /// </summary>
            private void FindKillerAndAssistants(IUnitImpl killer, IUnitImpl target)
            {
                // find "our" killer
                mBand.Add(new GangMember(GangMember.GangRole.Killer, true, killer));

                // The killer is always the first band member and is marked direct. Assistants are
                // searched only for killer team ids 1 and 2; any other team keeps a band of just
                // the killer.
                int killerTeam = killer.Role.TeamId;
                if (killerTeam != 1 && killerTeam != 2)
                {
                    return;
                }

                int maxHeroCount = mMaxHeroesInTeam;
                ID<IEntity> targetId = target.Id;
                DeltaTime assistanceTime = mWorld.MissionConstants.AssistanceTimeToKill;
                
                // Start of the direct-assist window: only records newer than TickStart minus
                // AssistanceTimeToKill count in the damage pass.
                Time absTime = mWorld.TickStart - assistanceTime;
                // try to find any hero of our team assists                
                var dmgEnumerator = mWorld.StatEvents.EnumerateLatestEvents<Statistics.ChangeHPEvent>(Statistics.EventType.ChangeHP, absTime);
                foreach (var dmg in dmgEnumerator)
                {
                    if (dmg.TargetId == targetId && dmg.isDamage)
                    {
                        if (dmg.OwnerUnitClass.Matches(UnitClassType.Hero, false))
                        {
                            if (dmg.OwnerRole.TeamId == killerTeam)
                            {
                                // Damage to the target by a hero of the killer's team is added
                                // with true for both flags. A true result ends the whole search,
                                // skipping the status pass.
                                if (TryAddMemberAndCheckMaxHeroCounts(maxHeroCount, dmg.OwnerId, true, true))
                                {
                                    return;
                                }
                            }
                        }
                    }
                }

                DeltaTime indirectAssistanceTime = mWorld.MissionConstants.IndirectAssistanceTimeToKill;
                Time indirectAbsTime = mWorld.TickStart - indirectAssistanceTime;
                // The status scan starts from the earlier of the two window starts, so both rules
                // below are checked in one pass. Example: AssistanceTimeToKill of 10 s and
                // IndirectAssistanceTimeToKill of 15 s give a scan from TickStart minus 15 s.
                var minAbsTime = indirectAssistanceTime >= assistanceTime ? indirectAbsTime : absTime; 
                // try to find any hero of our team affects
                var statusEnumerator = mWorld.StatEvents.EnumerateLatestEvents<Statistics.ApplyStatusEvent>(Statistics.EventType.ApplyStatus, minAbsTime);
                foreach (var apl in statusEnumerator)
                {
                    if (apl.OwnerUnitClass.Matches(UnitClassType.Hero, false))
                    {
                        if (apl.OwnerRole.TeamId == killerTeam)
                        {
                            // Statuses a hero applied to itself never count.
                            if (apl.TargetId != apl.OwnerId)
                            {
                                bool isAssist = false;
                                if (apl.TargetId == targetId)
                                {
                                    // A status on the target itself must still fall inside the
                                    // direct window. In the example above, one applied 12 s ago is
                                    // skipped.
                                    if (apl.Time < absTime)
                                    {
                                        continue;
                                    }
                                    isAssist = true;
                                }

                                if (!isAssist)
                                {
                                    // A status on another unit counts only when that unit is on
                                    // the owner's team and IsDirectAffector accepts its id.
                                    if (apl.OwnerRole.TeamId != apl.TargetRole.TeamId
                                        || !IsDirectAffector(apl.TargetId))
                                    {
                                        continue;
                                    }
                                }

                                // Status-based members are added with false as the third argument
                                // and isAssist as the fourth, whereas the damage pass passes true
                                // for both. A true result again ends the search.
                                if (TryAddMemberAndCheckMaxHeroCounts(maxHeroCount, apl.OwnerId, false, isAssist))
                                {
                                    return;
                                }
                            }
                        }
                    }
                }
            }

            /// <summary>
            /// Linear scan of mBand by unit id. The killer also matches, since it is always the
            /// first member.
            /// </summary>
            private bool HasHeroInBand(ID<IEntity> id)
            {
                int num = mBand.Count;
                for (int i = 0; i < num; ++i)
                {
                    GangMember member = mBand[i];
                    if (member.Unit.Id == id)
                    {
                        return true;
                    }
                }

                return false;
            }

        }
        #endregion //Triggers
    }
}
