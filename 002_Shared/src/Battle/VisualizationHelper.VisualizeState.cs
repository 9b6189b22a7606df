/*
 * Draws one AI scenario-tree node onto a visualizer. It first draws a strip with the state's time
 * and two team progress bars. It then draws scene shapes for each living hero and for each unit in
 * the tower range, with its slots and a text panel. Last, it draws a shape for each recognised
 * dispatch. Static unit data such as team, size, max health and slots comes from the World, while
 * position, health, visibility, slot readiness and dispatches come from node.state, and both use
 * the same unit index. Each drawn group is wrapped in BatchStart/BatchEnd with id++, so the ref id
 * returns to the caller as the first unused batch id.
 */
using System;

namespace Shared.Battle
{
	public abstract partial class Common
	{		
		protected partial class Ai
		{
			protected static partial class VisualizationHelper
			{
									
				/// <summary>
				/// The id is passed by ref and advanced once per batch, so consecutive calls can
				/// share one id sequence. selfIndex picks the viewing unit, which sets the team
				/// colours and the visibility alpha. A hero whose index equals towerIndex1 or
				/// towerIndex2 gets an arrow from the matching strategy on node.
				/// </summary>
				public static void VisualizeState(ref int id, int selfIndex, int towerIndex1, int towerIndex2, World world, Common.Ai.ScenarioTreeNode node, VisualizerClient vizualizer)
				{
					// Dynamic values such as position, health, slot readiness and dispatches are
					// read from this node's state, not from the world. Each tree node can
					// therefore be drawn from its own simulated snapshot.
					StateWorld worldState = node.state;

					var self = world.GetUnit(selfIndex);

					// Drawer 1 is used with fixed coordinates for the strip of time and progress
					// bars, and later for the per-tower text panel.
					var vizD = vizualizer.GetDrawer(1);
					vizD.DrawText(0, new Vector2D(500, 20), worldState.time.ToString(), -1, VisualizerDrawer.Color.Blue);

					// The gray rectangle is a fixed 100-wide background, and the coloured
					// rectangle drawn over it takes its width directly from progress. A progress
					// of 60 fills 60 of the 100 units; values above 100 run past the background.
					vizD.DrawRect(0, new Vector2D(370, 10), new Vector2D(100, 10), VisualizerDrawer.Color.Gray, true);
					// The left bar follows the team of self, while the right bar is always
					// ETeamId.Right. When self is on the right team, both bars show the same team.
					vizD.DrawRect(0, new Vector2D(370, 10), new Vector2D(worldState.GetStateTeam(self.team.index).progress, 10), VisualizerDrawer.Color.BlueLight, false);

					vizD.DrawRect(0, new Vector2D(560, 10), new Vector2D(100, 10), VisualizerDrawer.Color.Gray, true);
					vizD.DrawRect(0, new Vector2D(560, 10), new Vector2D(worldState.GetStateTeam((int)ETeamId.Right).progress, 10), VisualizerDrawer.Color.RedLight, false);

					var d = vizualizer.GetSceneDrawer();
					// Heroes are assumed to sit contiguously in the unit list, from
					// unitsIndexByType[Hero] up to the start index of the next type value.
					for (int i = world.unitsIndexByType[(int)UnitType.Hero]; i < world.unitsIndexByType[(int)UnitType.Hero + 1]; ++i)
					{
						var unit = world.GetUnit(i);
						var uS = worldState.GetUnit(i);

						// Dead heroes are skipped before BatchStart, so they consume no batch id.
						if (!uS.IsAlive ()) {
							continue;
						}

						// Any hero on self's team, self included, is light green; all other heroes
						// are light blue.
						var clr = (unit.IsInTeam (self)) ? VisualizerDrawer.Color.GreenLight : VisualizerDrawer.Color.BlueLight;
						// Multiplying by 1f forces float division. With integers, 300 of 400
						// health would give 0 instead of 0.75, which becomes an arc of 1.5π below.
						var helthProgress = uS.Helth * 1f / unit.states.maxHealth;

						// Only slot 0 and its stage-0 ability are used for a hero, both for the
						// inner cooldown ring and for the range circle.
						var slot = unit.GetActiveSlot (0);
						var description = slot.GetAbilityDescription (0);

						var ssss = uS.GetSlotState (slot, worldState.time);
						// Remaining wait = readiness − time, clamped at 0 so a ready slot shows an
						// empty ring. With readiness 1500, time 1000 and cooldown 2000, this gives
						// 500/2000 = 0.25, an arc of 0.5π. A cooldown of 0 makes a float division
						// by zero, which yields infinity or NaN rather than an exception.
						var cooldownProgress = (Math.Max (0, ssss.readiness - worldState.time) * 1f) / description.GetCooldownTime ();

						vizualizer.BatchStart (id++);
						d.DrawCircle (1, uS.Position, unit.states.size, clr, false);
						// The outer ring is the body outline, and the red arc over it starts at
						// angle 0 and sweeps helthProgress of a full turn.
						d.DrawArc (1, uS.Position, unit.states.size, 0, (float)Math.PI * helthProgress * 2, VisualizerDrawer.Color.RedLight, false, ArcType.Round);

						d.DrawCircle (1, uS.Position, unit.states.size * 0.4f, clr, false);
						d.DrawArc (1, uS.Position, unit.states.size * 0.4f, 0, (float)Math.PI * cooldownProgress * 2, VisualizerDrawer.Color.Gray, false, ArcType.Round);

						var size = 0.5f;
						// The id label is shifted by 0.4 of the text size on both axes, which
						// moves its anchor by 0.2 from the unit centre.
						d.DrawText (1, uS.Position - new Vector2D (size * 0.4f, size * 0.4f), unit.id.ToString (), size, VisualizerDrawer.Color.Black);

						// A filled circle in the team colour shows the reach of the slot-0
						// ability.
						d.DrawCircle (1, uS.Position, description.GetRange (), clr, true);

						// towerIndex1 is checked first, so if both tower indices equal i,
						// towerStrategy1 is used.
						StrategyTowerEmulator strategy = null;
						if(i == towerIndex1) {
							strategy = node.towerStrategy1;
						}
						else if(i == towerIndex2) {
							strategy = node.towerStrategy2;
						}

						if (strategy != null) {
							var targetIndex = strategy.GetTargetIndex ();
							// A negative target index means the strategy has no target, and no
							// arrow is drawn.
							if (targetIndex >= 0) {
								var target = world.GetUnit (targetIndex);

								// Only hero targets get an arrow; other targets are ignored here.
								if (target.unitType == UnitType.Hero)
								{
									var targetState = worldState.GetUnit (targetIndex);
									var direction = (targetState.Position - uS.Position).Normalize();
									// Both ends are pulled in along the unit direction by each
									// unit's size, so the arrow runs from this unit's circle edge
									// to the target's circle edge instead of centre to centre.
									d.DrawArrow(1, uS.Position + direction * unit.states.size, targetState.Position - direction * target.states.size, VisualizerDrawer.Color.Red);
								}
							}
						}

						vizualizer.BatchEnd ();
					}

					{
						// Slot markers start at the vector built from angle 1.625π. After each
						// slot the vector is turned back by the one built from 0.375π, which
						// spaces up to five markers around the tower body.
						var normal = new Vector2D (Math.PI * 1.625);
						var turn = new Vector2D (Math.PI * 0.375);

						// The range runs from Tower up to Creep exclusive.
						for (int i = world.unitsIndexByType[(int)UnitType.Tower]; i < world.unitsIndexByType[(int)UnitType.Creep]; ++i)
						{
							var unit = world.GetUnit(i);
							var uS = worldState.GetUnit(i);
							// Units not visible to self's team are drawn at alpha 0.3, and that
							// alpha is folded into every colour used for the unit below.
							var alpha = uS.IsVisible(self.team.id) ? 1f : 0.3f;
							// self's own unit is dark green, other allies are light green, and
							// non-allies are light blue.
							var clr = (unit.IsInTeam (self) ? (selfIndex == i ? VisualizerDrawer.Color.GreenDark : VisualizerDrawer.Color.GreenLight) : VisualizerDrawer.Color.BlueLight);
							clr = new VisualizerDrawer.Color(clr, alpha);

							var helthProgress = uS.Helth * 1f / unit.states.maxHealth;
							vizualizer.BatchStart (id++);

							d.DrawCircle (1, uS.Position, unit.states.size * 0.9f, clr, false);
							d.DrawArc (1, uS.Position, unit.states.size * 0.9f, 0, (float)Math.PI * helthProgress * 2, new VisualizerDrawer.Color(VisualizerDrawer.Color.RedLight, alpha), false, ArcType.Round);

							d.DrawCircle (1, uS.Position, unit.states.size * 0.4f, clr, false);

							var size = 0.5f;
							// The label is the first character of the description's string. That
							// string must be non-empty, or Substring throws
							// ArgumentOutOfRangeException.
							d.DrawText (1, uS.Position - new Vector2D (size * 0.4f, size * 0.4f), unit.description.ToString().Substring(0,1), size, new VisualizerDrawer.Color(VisualizerDrawer.Color.Black, alpha));

							// Only self's unit shows the grow rule's target, as an arrow on layer
							// 2 from centre to centre. A negative target index draws nothing.
							if(selfIndex == i && node.growRule != null) {
								var targetIndex = node.growRule.GetTargetIndex ();
								if (targetIndex >= 0) {
									var targetState = worldState.GetUnit (targetIndex);
									d.DrawArrow(2, uS.Position, targetState.Position, VisualizerDrawer.Color.Red);
								}
							}

							var vec = normal;
							// At most five slot markers are drawn, which is fewer if the unit has
							// fewer active slots. Each marker sits at 0.7 of the body size from
							// the centre.
							for (int j = 0; j < System.Math.Min (5, unit.GetActiveSlotsCount ()); ++j) {
								var slot = unit.GetActiveSlot (j);
								var ssss = uS.GetSlotState (slot, worldState.time);

								// The cooldown used as the denominator comes from the stage before
								// the current one. Stage 0 is treated as following the last stage
								// and adds the slot's global cooldown. With three stages, stage 0
								// uses the cooldown of stage 2 plus globalCooldown, and stage 2
								// uses the cooldown of stage 1.
								int A = ssss.stage - 1;
								if (A < 0) {
									A = slot.GetStagesCount () - 1;
									A = slot.GetAbilityDescription (A).GetCooldownTime () + slot.globalCooldown;
								} else {
									A = slot.GetAbilityDescription (A).GetCooldownTime ();
								}

								// The result is the same clamped fraction as for heroes, but over
								// the stage-dependent A. For example, 400 remaining over A = 1600
								// gives 0.25 of a turn in gray.
								var cooldownProgress = (Math.Max (0, ssss.readiness - worldState.time) * 1f) / (A);
								var p = uS.Position + vec * 0.7f * unit.states.size;

								d.DrawCircle (1, p, unit.states.size * 0.2f, new VisualizerDrawer.Color (VisualizerDrawer.Color.Purple, alpha), false);
								d.DrawArc (1, p, unit.states.size * 0.2f, 0, (float)Math.PI * cooldownProgress * 2, new VisualizerDrawer.Color (VisualizerDrawer.Color.Gray, alpha), false, ArcType.Round);

								size = 0.2f;
								// The stage number is printed in the marker, coloured by
								// slotColors at the slot's position.
								d.DrawText (1, p - new Vector2D (size * 0.4f, size * 0.4f), (ssss.stage).ToString (), size, new VisualizerDrawer.Color (slotColors [j], alpha));
								vec.RotateBack (turn);
							}

							// Two full-size outlines are registered for the same batch: gray after
							// BatchNotSelected and purple after BatchSelected. The client's
							// selection state decides which one shows.
							vizualizer.BatchNotSelected ();
							d.DrawCircle (0, uS.Position, unit.states.size, new VisualizerDrawer.Color(VisualizerDrawer.Color.Gray, alpha), false);
							vizualizer.BatchSelected ();
							d.DrawCircle (0, uS.Position, unit.states.size, new VisualizerDrawer.Color(VisualizerDrawer.Color.Purple, alpha), false);

							// Panel rows start at y = 70, because height is increased before its
							// first use, and each row adds 20. The six fixed rows therefore take y
							// 70 to 170, and the five slot rows take y 190 to 270.
							vizualizer.BatchBodyStart ();
							float height = 50;
							vizD.DrawText (0, new Vector2D (20, height += 20), "id = " + unit.id, -1, VisualizerDrawer.Color.Black);
							vizD.DrawText (0, new Vector2D (20, height += 20), "Description = " + unit.description, -1, VisualizerDrawer.Color.Black);
							vizD.DrawText (0, new Vector2D (20, height += 20), "tag = " + unit.tag, -1, VisualizerDrawer.Color.Black);
							vizD.DrawText (0, new Vector2D (20, height += 20), "HP = " + uS.Helth, -1, VisualizerDrawer.Color.Black);
							vizD.DrawText (0, new Vector2D (20, height += 20), "BusyTo = " + uS.BusyToTime, -1, VisualizerDrawer.Color.Black);
							vizD.DrawText (0, new Vector2D (20, height += 20), "Speed = " + uS.Speed, -1, VisualizerDrawer.Color.Black);
							// This loop always walks five slots and does not limit itself by
							// GetActiveSlotsCount as the marker loop does.
							for (int j = 0; j < 5; ++j) {
								var slot = unit.GetActiveSlot (j);
								var ssss = uS.GetSlotState (slot, worldState.time);
								// The named ability is the one at the current stage, while cd
								// below is derived from the previous stage, the same way as A
								// above.
								var ability = slot.GetAbilityDescription (ssss.stage);

								int cd = ssss.stage - 1;
								if (cd < 0) {
									cd = slot.GetAbilityDescription (slot.GetStagesCount () - 1).GetCooldownTime () + slot.globalCooldown;
								} else {
									cd = slot.GetAbilityDescription (cd).GetCooldownTime ();
								}

								// Elapsed part of the cooldown. With cd 2000 and 500 remaining
								// this is 1500, printed as "1500/2000".
								var cur = cd - Math.Max (0, ssss.readiness - worldState.time);

								// Each row lists stage, ability name, cast time, elapsed/total
								// cooldown, the current ability's own cooldown and the slot's
								// global cooldown.
								vizD.DrawText (0, new Vector2D (20, height += 20), "Slot " + j + " : " + ssss.stage +", "+ ability.GetName() +", "+ability.GetCastTime () + ", "+cur+"/"+cd +", "+ ability.GetCooldownTime () +", " + slot.globalCooldown, -1, VisualizerDrawer.Color.Black);
								vec.RotateBack (turn);
							}
							vizualizer.BatchEnd ();
						}

						// The vector built from angle 0.75π is used to turn the travel direction
						// both ways, which forms the two rear corners of a small arrowhead
						// triangle.
						var anglleStep = new Vector2D (Math.PI * 0.75);
						// Only the first count entries of the backing array are live dispatches.
						// Branches are tested in order with "is", so a type matching more than one
						// branch is drawn by the first one only.
						for (int i = 0; i < worldState.dispatches.count; i++) {
							var dispatch = worldState.dispatches.array[i];
							if (dispatch is DispatchDelayedDemage) {
								var dd = (dispatch as DispatchDelayedDemage);
								// Age over lifeTime gives the fraction of the flight done. With
								// age 150 and lifeTime 300, the marker is drawn midway between
								// caster and target.
								var progress = (dd.GetAge() * 1f / dd.lifeTime);
								var unit = worldState.GetUnit (dd.unitIndex);
								var target = worldState.GetUnit (dd.targetIndex);

								var direction = target.Position - unit.Position;
								var position = unit.Position + direction * progress;
								// Normalizing comes after the position is interpolated, so
								// progress scales the full caster-to-target distance. Normalizing
								// first would move the marker by progress world units only.
								direction.Normalize ();

								var points = new Vector2D[3];
								// The tip lies 0.3 ahead along the travel direction, and the other
								// two points lie 0.3 out along the direction turned each way by
								// anglleStep.
								points[0] = position + direction * 0.3f;
								points[1] = position + Vector2D.Rotate(direction, anglleStep)*0.3f;
								points[2] = position + Vector2D.RotateBack(direction, anglleStep) * 0.3f;

								vizualizer.BatchStart (id++);
								d.DrawPolygon(2, points, new VisualizerDrawer.Color(1, 0, 0.5f, 0.7f),  false);
								vizualizer.BatchEnd ();
							}
							else if(dispatch is DispatchDemolisherDefault3) {
								var dd = (dispatch as DispatchDemolisherDefault3);
								// This one uses a fixed 600 instead of lifeTime. Age 300 gives
								// 0.5, and ages above 600 place the marker beyond the target.
								var progress = (dd.GetAge() * 1f / 600);
								var unit = worldState.GetUnit (dd.unitIndex);
								var target = worldState.GetUnit (dd.targetIndex);
								
								var direction = target.Position - unit.Position;
								var position = unit.Position + direction * progress;
								direction.Normalize ();
								
								var points = new Vector2D[3];
								points[0] = position + direction * 0.3f;
								points[1] = position + Vector2D.Rotate(direction, anglleStep)*0.3f;
								points[2] = position + Vector2D.RotateBack(direction, anglleStep) * 0.3f;
								
								vizualizer.BatchStart (id++);
								d.DrawPolygon(2, points, new VisualizerDrawer.Color(1, 0, 0.5f, 0.7f),  false);
								vizualizer.BatchEnd ();
							}
							else if(dispatch is DispatchDemolisher1) {
								var dd = (dispatch as DispatchDemolisher1);
								// The outline radius grows as 3·age/300, so it reaches the filled
								// radius-3 circle at age 300. Age 150 gives radius 1.5.
								var progress = 3f * (dd.GetAge() * 1f / 300);
								var unit = worldState.GetUnit (dd.unitIndex);

								vizualizer.BatchStart (id++);
								d.DrawCircle(2, unit.Position, 3, new VisualizerDrawer.Color(1, 0, 0.3f, 0.3f), true);
								d.DrawCircle(2, unit.Position, progress, new VisualizerDrawer.Color(1, 0, 0.3f, 0.3f), false);
								vizualizer.BatchEnd ();
							}
							else if(dispatch is DispatchCaptainDefault3) {
								var dd = (dispatch as DispatchCaptainDefault3);
								var unit = worldState.GetUnit (dd.unitIndex);
								var direction = dd.direction;
								// The direction is turned back by SectorAngle to get the start
								// edge of the sector. Acos of x, negated when y < 0, gives that
								// edge's angle in (−π, π]. This requires a unit-length direction,
								// because Acos returns NaN outside [−1, 1].
								direction.RotateBack(DispatchCaptainDefault3.SectorAngle);
								
								var angle = (float)System.Math.Acos(direction.x);
								if(direction.y < 0)
									angle = - angle;
								
								var color = new VisualizerDrawer.Color(VisualizerDrawer.Color.RedLight, 0.3f);
								
								vizualizer.BatchStart (id++);
								// A filled sector shows the full area at radius 4, and an outline
								// sector at radius 4·GetProgress() shows how far the effect has
								// spread.
								d.DrawArc(2, unit.Position, 4f, angle, 1.2217306f, color, true, ArcType.Round);
								d.DrawArc(2, unit.Position, 4f * dd.GetProgress(), angle, 1.2217306f, color, false, ArcType.Round);
								vizualizer.BatchEnd ();
							}
							else if(dispatch is DispatchCaptain1) {
								var dd = (dispatch as DispatchCaptain1);
								
								vizualizer.BatchStart (id++);
								// A radius-1 ring marks the hook's current position, which the
								// dispatch computes from the world state.
								d.DrawCircle(2, dd.GetHookPosition(worldState), 1f, new VisualizerDrawer.Color(1, 0, 0.3f, 0.3f), false);
								vizualizer.BatchEnd ();
							}
							else if(dispatch is DispatchCaptain2) {
								var dd = (dispatch as DispatchCaptain2);
								// The ring grows as 3.5·age/400 toward the filled radius of 3.5;
								// age 200 gives 1.75.
								var range = 3.5f * dd.GetAge() * 1f / 400;
								var unit = worldState.GetUnit (dd.unitIndex);
								
								vizualizer.BatchStart (id++);
								d.DrawCircle(2, unit.Position, 3.5f, new VisualizerDrawer.Color(1, 0, 0.3f, 0.3f), true);
								d.DrawCircle(2, unit.Position, range, new VisualizerDrawer.Color(1, 0, 0.3f, 0.3f), false);
								vizualizer.BatchEnd ();
							}
							else if(dispatch is DispatchCaptain3) {
								var dd = (dispatch as DispatchCaptain3);
								
								vizualizer.BatchStart (id++);
								// A fixed filled circle of radius 3 is drawn at the dispatch's own
								// position, not at a unit.
								d.DrawCircle(2, dd.position, 3f, new VisualizerDrawer.Color(1, 0, 0.3f, 0.3f), true);
								vizualizer.BatchEnd ();
							}
							else if(dispatch is DispatchDelayedBulletDemage) {
								var dd = (dispatch as DispatchDelayedBulletDemage);
								// Same arrowhead as above, but the flight fraction comes from the
								// dispatch's own GetProgress instead of an age ratio.
								var progress = (dd.GetProgress());
								var unit = worldState.GetUnit (dd.unitIndex);
								var target = worldState.GetUnit (dd.targetIndex);
								
								var direction = target.Position - unit.Position;
								var position = unit.Position + direction * progress;
								direction.Normalize ();
								
								var points = new Vector2D[3];
								points[0] = position + direction * 0.3f;
								points[1] = position + Vector2D.Rotate(direction, anglleStep)*0.3f;
								points[2] = position + Vector2D.RotateBack(direction, anglleStep) * 0.3f;
								
								vizualizer.BatchStart (id++);
								d.DrawPolygon(2, points, new VisualizerDrawer.Color(1, 0, 0.5f, 0.7f),  false);
								vizualizer.BatchEnd ();
							}
							else if(dispatch is DispatchGunsmithDefault3) {
								var dd = (dispatch as DispatchGunsmithDefault3);
								var progress = dd.GetProgress ();

								var unit = worldState.GetUnit (dd.unitIndex);
								var target = worldState.GetUnit (dd.targetIndex);
								
								var direction = target.Position - unit.Position;
								var position = unit.Position + direction * progress;
								direction.Normalize ();
								
								var points = new Vector2D[3];
								points[0] = position + direction * 0.3f;
								points[1] = position + Vector2D.Rotate(direction, anglleStep)*0.3f;
								points[2] = position + Vector2D.RotateBack(direction, anglleStep) * 0.3f;
								
								vizualizer.BatchStart (id++);
								d.DrawPolygon(2, points, new VisualizerDrawer.Color(1, 0, 0.5f, 0.7f),  false);
								vizualizer.BatchEnd ();
							}
							else if(dispatch is DispatchGunsmith1) {
								var dd = (dispatch as DispatchGunsmith1);
								var direction = dd.direction;
								// The same start-edge angle method is used, here for a radius-5
								// outline sector drawn at the dispatch position rather than at the
								// caster.
								direction.RotateBack(DispatchGunsmith1.SectorAngle);
								
								var angle = (float)System.Math.Acos(direction.x);
								if(direction.y < 0)
									angle = - angle;
								
								var colorArea = new VisualizerDrawer.Color(VisualizerDrawer.Color.Orange, 0.3f);
								var colorHeroes = new VisualizerDrawer.Color(VisualizerDrawer.Color.Orange, 0.5f);

								vizualizer.BatchStart (id++);
								d.DrawArc(2, dd.position, 5f, angle, 0.5235988f, colorArea, false, ArcType.Round);

								for(int j = world.unitsIndexByType[(int)UnitType.Hero]; j < world.unitsIndexByType[(int)UnitType.Hero + 1]; ++j) {
									// Stacks are indexed from zero at the start of the Hero
									// range, so j is offset by that start.
									var stack = dd.aflameHeroesStack [j - world.unitsIndexByType [(int)UnitType.Hero]].stack;
									if(stack > 0) {
										var unit = world.GetUnit (j);
										var uS = worldState.GetUnit (j);
										// Each hero with a positive stack gets a ring slightly
										// outside its body, filled a third of a turn per stack.
										// Stack 1 gives 2π/3, and stack 3 gives a full circle.
										d.DrawArc (2, uS.Position, unit.states.size * 1.2f, 0, (float)(2 * System.Math.PI * stack / 3), colorHeroes, false, ArcType.Round);
									}
								}
								vizualizer.BatchEnd ();
							}
							else if(dispatch is DispatchGunsmith2) {
								var dd = (dispatch as DispatchGunsmith2);

								var colorArea = new VisualizerDrawer.Color(VisualizerDrawer.Color.BlueLight, 0.5f);
								
								vizualizer.BatchStart (id++);
								// The net is a radius-1 ring at the position reported by
								// GetNetPosition.
								d.DrawCircle(2, dd.GetNetPosition(), 1f, colorArea, false);
								vizualizer.BatchEnd ();
							}
							else if(dispatch is DispatchGunsmith3) {
								var dd = (dispatch as DispatchGunsmith3);
								
								var color = new VisualizerDrawer.Color(VisualizerDrawer.Color.RedLight, 0.3f);
								var colorText = new VisualizerDrawer.Color(VisualizerDrawer.Color.Black, 0.6f);

								
								vizualizer.BatchStart (id++);
								// The arc around the target point fills with GetTimeToHitProgres,
								// and the remaining rocket count is printed at its centre.
								d.DrawArc(2, dd.GetTargetPoint(), 2.5f, 0, (float)(2 * (System.Math.PI) * dd.GetTimeToHitProgres()), color, false, ArcType.Round);
								d.DrawText(2, dd.GetTargetPoint(), dd.GetRocetCount().ToString(), 0.5f, colorText);
								vizualizer.BatchEnd ();
							}
							else if (dispatch is DispatchMercenaryDefault2) {
								var dd = (dispatch as DispatchMercenaryDefault2);
								var unit = worldState.GetUnit (dd.unitIndex);
								var progress = dd.GetProgress ();
								var direction = dd.direction;
								direction.RotateBack(DispatchMercenaryDefault2.SectorAngle);
								
								var angle = (float)System.Math.Acos(direction.x);
								if(direction.y < 0)
									angle = - angle;
								
								var color = new VisualizerDrawer.Color(VisualizerDrawer.Color.RedLight, 0.3f);
								
								vizualizer.BatchStart (id++);
								// Half-circle sectors (sweep π) at radius 2.5: the filled one is
								// the full area, and the outline one scales with progress.
								d.DrawArc(2, unit.Position, 2.5f, angle, (float)System.Math.PI, color, true, ArcType.Round);
								d.DrawArc(2, unit.Position, 2.5f * progress, angle, (float)System.Math.PI, color, false, ArcType.Round);
								vizualizer.BatchEnd ();
							}
							else if (dispatch is DispatchMercenaryDefault3) {
								var dd = (dispatch as DispatchMercenaryDefault3);
								var unit = worldState.GetUnit (dd.unitIndex);
								var progress = dd.GetProgress ();
								var direction = dd.direction;
								direction.RotateBack(DispatchMercenaryDefault3.SectorAngle);
								
								var angle = (float)System.Math.Acos(direction.x);
								if(direction.y < 0)
									angle = - angle;
								
								var color = new VisualizerDrawer.Color(VisualizerDrawer.Color.RedLight, 0.3f);
								
								vizualizer.BatchStart (id++);
								d.DrawArc(2, unit.Position, 2.5f, angle, (float)System.Math.PI, color, true, ArcType.Round);
								d.DrawArc(2, unit.Position, 2.5f * progress, angle, (float)System.Math.PI, color, false, ArcType.Round);
								vizualizer.BatchEnd ();
							}
							else if (dispatch is DispatchMercenary2) {
								var dd = (dispatch as DispatchMercenary2);

								// Nothing is drawn until the dispatch is 100 age units old; after
								// that a fixed radius-2.5 ring sits on the caster.
								if(dd.GetAge() >= 100) {
									var unit = worldState.GetUnit (dd.unitIndex);
									
									var color = new VisualizerDrawer.Color(VisualizerDrawer.Color.RedLight, 0.3f);
									
									vizualizer.BatchStart (id++);
									d.DrawCircle(2, unit.Position, 2.5f, color, false);
									vizualizer.BatchEnd ();
								}
							}
							else if (dispatch is DispatchMercenary3) {
								var dd = (dispatch as DispatchMercenary3);
								var unit = worldState.GetUnit (dd.unitIndex);
								var progress = dd.GetProgress ();
								var direction = dd.direction;
								direction.RotateBack(DispatchMercenary3.SectorAngle);
								
								var angle = (float)System.Math.Acos(direction.x);
								if(direction.y < 0)
									angle = - angle;
								
								var color = new VisualizerDrawer.Color(VisualizerDrawer.Color.RedLight, 0.2f);
								var color2 = new VisualizerDrawer.Color(VisualizerDrawer.Color.RedLight, 0.4f);
								var colorText = new VisualizerDrawer.Color(VisualizerDrawer.Color.Black, 0.6f);
								
								vizualizer.BatchStart (id++);
								// A quarter-turn sector (sweep π/2) of radius 5 is drawn, darker
								// when filled than the progress outline. The current step number
								// is printed 0.5 ahead of the caster along the unnormalised
								// direction.
								d.DrawArc(2, unit.Position, 5f, angle, 1.5707964f, color2, true, ArcType.Round);
								d.DrawArc(2, unit.Position, 5f * progress, angle, 1.5707964f, color, false, ArcType.Round);
								d.DrawText(2, unit.Position + dd.direction * 0.5f, dd.GetStep().ToString(), 0.5f, colorText);
								// Each target index is checked separately, and a negative value
								// means that target slot is empty. A present target gets a ring at
								// 1.1 times its body size.
								if(dd.GetFirstTargetIdex() >= 0) {
									var target = world.GetUnit(dd.GetFirstTargetIdex());
									var targetState = worldState.GetUnit(dd.GetFirstTargetIdex());
									d.DrawCircle(2, targetState.Position, target.states.size * 1.1f, color2, false);
								}
								if(dd.GetSecondTargetIdex() >= 0) {
									var target = world.GetUnit(dd.GetSecondTargetIdex());
									var targetState = worldState.GetUnit(dd.GetSecondTargetIdex());
									d.DrawCircle(2, targetState.Position, target.states.size * 1.1f, color2, false);
								}
								vizualizer.BatchEnd ();
							}
							else if(dispatch is DispatchAvengerDefault1) {
								var dd = (dispatch as DispatchAvengerDefault1);
								// A fixed 300 is the flight time here: at age 150 the arrowhead is
								// halfway to the target, and past 300 it overshoots.
								var progress = (dd.GetAge() * 1f / 300);
								var unit = worldState.GetUnit (dd.unitIndex);
								var target = worldState.GetUnit (dd.targetIndex);
								
								var direction = target.Position - unit.Position;
								var position = unit.Position + direction * progress;
								direction.Normalize ();
								
								var points = new Vector2D[3];
								points[0] = position + direction * 0.3f;
								points[1] = position + Vector2D.Rotate(direction, anglleStep)*0.3f;
								points[2] = position + Vector2D.RotateBack(direction, anglleStep) * 0.3f;
								
								vizualizer.BatchStart (id++);
								d.DrawPolygon(2, points, new VisualizerDrawer.Color(1, 0, 0.5f, 0.7f),  false);
								vizualizer.BatchEnd ();
							}
							else if(dispatch is DispatchAvengerDefault2) {
								var dd = (dispatch as DispatchAvengerDefault2);
								var unit = worldState.GetUnit (dd.unitIndex);
								var direction = dd.direction;
								direction.RotateBack(DispatchAvengerDefault2.SectorAngle);
								
								var angle = (float)System.Math.Acos(direction.x);
								if(direction.y < 0)
									angle = - angle;
								
								var color = new VisualizerDrawer.Color(VisualizerDrawer.Color.RedLight, 0.3f);
								
								vizualizer.BatchStart (id++);
								// A sector sweeping π·2/3, a third of a turn, at radius 2.5, with
								// an outline that grows with GetProgress.
								d.DrawArc(2, unit.Position, 2.5f, angle, (float)System.Math.PI * 2/3, color, true, ArcType.Round);
								d.DrawArc(2, unit.Position, 2.5f * dd.GetProgress(), angle, (float)System.Math.PI * 2/3, color, false, ArcType.Round);
								vizualizer.BatchEnd ();
							}
							else if(dispatch is DispatchAvengerDefault3) {
								var dd = (dispatch as DispatchAvengerDefault3);
								// A fixed 450 is the flight time here, so age 225 puts the
								// arrowhead midway.
								var progress = (dd.GetAge() * 1f / 450);
								var unit = worldState.GetUnit (dd.unitIndex);
								var target = worldState.GetUnit (dd.targetIndex);
								
								var direction = target.Position - unit.Position;
								var position = unit.Position + direction * progress;
								direction.Normalize ();
								
								var points = new Vector2D[3];
								points[0] = position + direction * 0.3f;
								points[1] = position + Vector2D.Rotate(direction, anglleStep)*0.3f;
								points[2] = position + Vector2D.RotateBack(direction, anglleStep) * 0.3f;
								
								vizualizer.BatchStart (id++);
								d.DrawPolygon(2, points, new VisualizerDrawer.Color(1, 0, 0.5f, 0.7f),  false);
								vizualizer.BatchEnd ();
							}
							else if(dispatch is DispatchAvenger1) {
								var dd = (dispatch as DispatchAvenger1);
								var progress = dd.GetProgress ();

								var unit = worldState.GetUnit (dd.unitIndex);
								var target = worldState.GetUnit (dd.targetIndex);
								
								var direction = target.Position - unit.Position;
								var position = unit.Position + direction * progress;
								direction.Normalize ();
								
								var points = new Vector2D[3];
								points[0] = position + direction * 0.3f;
								points[1] = position + Vector2D.Rotate(direction, anglleStep)*0.3f;
								points[2] = position + Vector2D.RotateBack(direction, anglleStep) * 0.3f;
								
								vizualizer.BatchStart (id++);
								d.DrawPolygon(2, points, new VisualizerDrawer.Color(1, 0, 0.5f, 0.7f),  false);
								vizualizer.BatchEnd ();
							}
							else if(dispatch is DispatchAvenger2) {
								var dd = (dispatch as DispatchAvenger2);

								var color = new VisualizerDrawer.Color(VisualizerDrawer.Color.Black, 0.3f);
								
								vizualizer.BatchStart (id++);
								// A radius-4 ring at the dispatch position.
								d.DrawCircle(2, dd.position, 4, color, false);
								vizualizer.BatchEnd ();
							}
							else if(dispatch is DispatchTeleporterDefault3) {
								var dd = (dispatch as DispatchTeleporterDefault3);
								var unit = worldState.GetUnit (dd.unitIndex);
								var oofset = DispatchTeleporterDefault3.rectOffset;
								var halfSize = DispatchTeleporterDefault3.rectSize;

								// Corners of a rectangle centred at the origin, in
								// counter-clockwise order from (+x, +y), built from the half size.
								var rectA = new Vector2D[4];
								rectA [0] = halfSize;
								rectA [1] = new Vector2D(-halfSize.x, halfSize.y);
								rectA [2] = new Vector2D(-halfSize.x, -halfSize.y);
								rectA [3] = new Vector2D(halfSize.x, -halfSize.y);

								var rectB = new Vector2D[4];

								for (int j = 0; j < 4; ++j) {
									// The order of steps matters: the inner rectangle is scaled by
									// progress about the origin, then both are shifted by the
									// offset, rotated by the direction, and moved to the caster.
									// The growing rectangle thus expands from the offset point,
									// not from the caster.
									rectB [j] = rectA [j] * dd.GetProgress ();
									rectA [j] = rectA [j] + oofset;
									rectB [j] = rectB [j] + oofset;

									rectA[j].Rotate(dd.direction);
									rectB[j].Rotate(dd.direction);

									rectA[j] = rectA[j] + unit.Position;
									rectB[j] = rectB[j] + unit.Position;
								}

								var color = new VisualizerDrawer.Color(VisualizerDrawer.Color.RedLight, 0.3f);
								
								vizualizer.BatchStart (id++);
								d.DrawPolygon(2, rectA, color, true);
								d.DrawPolygon(2, rectB, color, false);
								vizualizer.BatchEnd ();
							}
							else if(dispatch is DispatchTeleporter2) {
								var dd = (dispatch as DispatchTeleporter2);
								var halfSize = DispatchTeleporter2.rectSize;
								
								var rectA = new Vector2D[4];
								rectA [0] = halfSize;
								rectA [1] = new Vector2D(-halfSize.x, halfSize.y);
								rectA [2] = new Vector2D(-halfSize.x, -halfSize.y);
								rectA [3] = new Vector2D(halfSize.x, -halfSize.y);
								
								for (int j = 0; j < 4; ++j) {
									// This rectangle has no offset and no progress: it is rotated
									// by the direction and centred on the dispatch position.
									rectA[j].Rotate(dd.direction);
									
									rectA[j] = rectA[j] + dd.position;
								}
								
								var color = new VisualizerDrawer.Color(VisualizerDrawer.Color.Purple, 0.3f);
								
								vizualizer.BatchStart (id++);
								d.DrawPolygon(2, rectA, color, false);
								vizualizer.BatchEnd ();
							}
							else if(dispatch is DispatchTeleporter3) {
								var dd = (dispatch as DispatchTeleporter3);
								
								var color = new VisualizerDrawer.Color(VisualizerDrawer.Color.Black, 0.3f);
								
								vizualizer.BatchStart (id++);
								// A radius-3 ring at the dispatch position.
								d.DrawCircle(2, dd.position, 3, color, false);
								vizualizer.BatchEnd ();
							}
							else if(dispatch is DispatchPsychoHarpoon) {
								var dd = (dispatch as DispatchPsychoHarpoon);
								var progress = dd.GetProgress ();
								
								var unit = worldState.GetUnit (dd.unitIndex);
								var target = worldState.GetUnit (dd.targetIndex);
								
								var direction = target.Position - unit.Position;
								var position = unit.Position + direction * progress;
								direction.Normalize ();
								
								var points = new Vector2D[3];
								points[0] = position + direction * 0.3f;
								points[1] = position + Vector2D.Rotate(direction, anglleStep)*0.3f;
								points[2] = position + Vector2D.RotateBack(direction, anglleStep) * 0.3f;
								
								vizualizer.BatchStart (id++);
								d.DrawPolygon(2, points, new VisualizerDrawer.Color(1, 0, 0.5f, 0.7f),  false);
								vizualizer.BatchEnd ();
							}
							else if(dispatch is DispatchPsycho1) {
								var dd = (dispatch as DispatchPsycho1);
								var progress = dd.GetProgress ();
								
								var unit = worldState.GetUnit (dd.unitIndex);
								var target = worldState.GetUnit (dd.targetIndex);
								
								var direction = target.Position - unit.Position;
								var position = unit.Position + direction * progress;
								direction.Normalize ();
								
								var points = new Vector2D[3];
								points[0] = position + direction * 0.3f;
								points[1] = position + Vector2D.Rotate(direction, anglleStep)*0.3f;
								points[2] = position + Vector2D.RotateBack(direction, anglleStep) * 0.3f;
								
								vizualizer.BatchStart (id++);
								d.DrawPolygon(2, points, new VisualizerDrawer.Color(1, 0, 0.5f, 0.7f),  false);
								vizualizer.BatchEnd ();
							}
							else if(dispatch is DispatchPsycho2) {
								var dd = (dispatch as DispatchPsycho2);
								var color = new VisualizerDrawer.Color(VisualizerDrawer.Color.Orange, 0.3f);

								// This effect has three phases. Before age 300 nothing is drawn.
								// Up to 300 + flyTime, a small ring flies from the caster to
								// dd.position. After that, an arc fills. With a fly time of 200
								// and age 400, the ring is at (400−300)/200 = 0.5 of the way.
								if(dd.GetAge() >= 300 && dd.GetAge () < 300 + dd.GetFlyTime()) {
									var unit = worldState.GetUnit(dd.unitIndex).Position;
									// The caster's current position is used as the start each
									// frame, so the path follows the caster if it moves.
									var pos = unit + (dd.position - unit) * (dd.GetAge() - 300) * (1f / dd.GetFlyTime());

									vizualizer.BatchStart (id++);
									d.DrawCircle(2, pos, 0.3f, color, false);
									vizualizer.BatchEnd ();
								}
								else if(dd.GetAge() >= 300 + dd.GetFlyTime()) {
									// The landed arc fills over 5000 age units. With a fly time of
									// 200, age 2,800 gives 0.5, a half circle of radius 3.
									var progress = (dd.GetAge() - (300 + dd.GetFlyTime())) * 1f / 5000;
									var pos = dd.position;

									// If the dispatch reports a target, the arc follows that unit;
									// otherwise it stays at the landing position.
									if(dd.GetTargetIndex() >= 0) {
										pos = worldState.GetUnit(dd.GetTargetIndex()).Position;
									}

									vizualizer.BatchStart (id++);
									d.DrawArc(2, pos, 3f, 0, (float)(2 *System.Math.PI *progress), color, false, ArcType.Round);
									vizualizer.BatchEnd ();
								}
							}
							else if(dispatch is DispatchPsycho3) {
								var dd = (dispatch as DispatchPsycho3);
								
								var color = new VisualizerDrawer.Color(VisualizerDrawer.Color.RedLight, 0.3f);
								
								vizualizer.BatchStart (id++);
								// A radius-0.5 ring at the position reported by GetPosition.
								d.DrawCircle(2, dd.GetPosition(), 0.5f, color, false);
								vizualizer.BatchEnd ();
							}
						}
					}
				}
			}
		}
	}
}
