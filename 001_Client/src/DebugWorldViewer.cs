/*
 * Keeps a debug registry of battle units keyed by entity id and visualizes them in two ways. The
 * first is an optional flattened translucent sphere per unit, created and destroyed in bulk by
 * ShowUnitGizmos or on AddUnit, and moved each frame in Update to the unit's interpolated
 * position. The second is editor gizmos drawn in OnDrawGizmos for every unit. DebugUnitData is a
 * struct, so every change to a unit's circle must be written back into Units, or the dictionary
 * keeps the old copy.
 */
using System.Collections.Generic;
using Client;
using Shared;
using Shared.Battle;
using UnityEngine;


public class DebugWorldViewer : MonoBehaviour
{

    private bool showUnitGizmos;
    public bool ShowUnitGizmos
    {
        get
        {
            return this.showUnitGizmos;
        }
        set
        {
            if (this.showUnitGizmos != value)
            {
                this.showUnitGizmos = value;
                // Keys are copied to an array first because the loop stores modified structs back
                // into Units, and changing the dictionary while enumerating its Keys collection
                // can throw.
                ID<Shared.Battle.IEntity>[] unitIds = new ID<Shared.Battle.IEntity>[this.Units.Count];
                this.Units.Keys.CopyTo(unitIds, 0);
                for (int i = 0; i < unitIds.Length; i++)
                {
                    if (this.showUnitGizmos)
                    {
                        this.createUnitSizeCircle(unitIds[i]);
                    }
                    else
                    {
                        if (this.Units[unitIds[i]].DebugSizeCircle != null)
                        {
                            DebugUnitData unitdata = this.Units[unitIds[i]];
                            Object.Destroy(unitdata.DebugSizeCircle.gameObject);
                            unitdata.DebugSizeCircle = null;
                            // Write-back is required because unitdata is a copy of the struct held
                            // in the dictionary.
                            this.Units[unitIds[i]] = unitdata;
                        }
                    }
                }
            }
        }
    }

    public struct DebugUnitData
    {
        public IUnit Unit;
        public Transform DebugSizeCircle;
    }

    public Dictionary<ID<Shared.Battle.IEntity>, DebugUnitData> Units = new Dictionary<ID<Shared.Battle.IEntity>, DebugUnitData>();
    public IUnit PlayerUnit;

    /// <summary>
    /// Lazily builds one yellow, half-transparent material that every circle shares through
    /// sharedMaterial, so toggling gizmos repeatedly does not create new materials.
    /// </summary>
    private Material circleMaterial
    {
        get
        {
            if (this._circleMaterial == null)
            {
                this._circleMaterial = new Material(Shader.Find("Unlit/Transparent/Texture-Color"));
                this._circleMaterial.color = new Color(1, 1, 0, 0.5f);
            }
            return this._circleMaterial;
        }
    }
    private Material _circleMaterial;

    public void AddUnit(IUnit unit)
    {
        // A duplicate id is ignored, so the first unit object registered under an id is the one
        // tracked.
        if (!this.Units.ContainsKey(unit.Id))
        {
            DebugUnitData unitdata = new DebugUnitData();
            unitdata.Unit = unit;
            this.Units.Add(unit.Id, unitdata);
            if (this.ShowUnitGizmos)
            {
                this.createUnitSizeCircle(unit.Id);
            }
        }
    }

    public void RemoveUnit(ID<Shared.Battle.IEntity> id)
    {
        DebugUnitData unitDataObject;
        // An unknown id does nothing; otherwise the circle object is destroyed before the entry is
        // dropped, so no orphan sphere stays under this transform.
        if (this.Units.TryGetValue(id, out unitDataObject))
        {
            if (unitDataObject.DebugSizeCircle != null)
            {
                Object.Destroy(unitDataObject.DebugSizeCircle.gameObject);
            }
            this.Units.Remove(id);
        }
    }

    public void RemoveAllUnits()
    {
        foreach (var item in this.Units)
        {
            var dataUnit = item.Value;
            if (dataUnit.DebugSizeCircle != null)
            {
                Object.Destroy(this.Units[item.Key].DebugSizeCircle.gameObject);
            }
        }
        this.Units.Clear();
    }

    public void Update()
    {
        foreach (var debugUnitData in this.Units.Values)
        {
            if (debugUnitData.DebugSizeCircle != null)
            {
                // The circle sits 0.05 above the interpolated position. Dead units are hidden
                // rather than removed, so the circle reappears if IsAlive becomes true again.
                debugUnitData.DebugSizeCircle.transform.position = new Vector3(0.0f, 0.05f, 0.0f) + (Vector3)debugUnitData.Unit.Interpolation.InterpolatedPosition;
                debugUnitData.DebugSizeCircle.gameObject.SetActive(debugUnitData.Unit.IsAlive);
            }
        }
    }

    private void createUnitSizeCircle(ID<Shared.Battle.IEntity> unitID)
    {
        var data = this.Units[unitID];
        // The null check makes this idempotent, so turning gizmos on again does not duplicate a
        // unit's circle.
        if (data.DebugSizeCircle == null)
        {
            var unit = data.Unit;
            var debugObj = GameObject.CreatePrimitive(PrimitiveType.Sphere);
            debugObj.name = "unitSize_" + unitID.SerializeTo();
            // Unity's sphere primitive has diameter 1, so a Y scale of zero turns it into a flat
            // disc unit.Size across; for example, Size 2 gives a disc 2 units wide.
            debugObj.transform.localScale = new Vector3(unit.Size, 0.0f, unit.Size);
            // Passing false keeps the scale set above as local scale under this viewer's
            // transform.
            debugObj.transform.SetParent(this.transform, false);
            debugObj.GetComponent<Renderer>().sharedMaterial = this.circleMaterial;
            data.DebugSizeCircle = debugObj.transform;
            Units[unitID] = data;
        }
    }

    void OnDrawGizmos()
    {
        if (this.Units != null)
        {
            // Zeroing the Y scale of the gizmo matrix squashes every wire sphere below into a
            // circle on the ground plane.
            Gizmos.matrix = Matrix4x4.Scale(new Vector3(1, 0, 1));
            foreach (var item in this.Units)
            {
                var unit = item.Value.Unit;
                // The player's unit is blue, units the player's UnitParams report as visible are
                // red, and all others are white. With no PlayerUnit, every unit is white.
                if (this.PlayerUnit != null && unit.Id == this.PlayerUnit.Id)
                {
                    Gizmos.color = Color.blue;
                }
                else if (this.PlayerUnit != null && this.PlayerUnit.UnitParams.IsVisible(unit.Role))
                {
                    Gizmos.color = Color.red;
                }
                else
                {
                    Gizmos.color = Color.white;
                }
                Gizmos.DrawWireSphere((Vector3)unit.Interpolation.InterpolatedPosition, unit.Size);

                // A second, half-alpha circle is drawn at the raw simulated Position, so any gap
                // from the interpolated circle shows interpolation lag.
                Color originalColor = Gizmos.color;
                Gizmos.color = new Color(originalColor.r, Gizmos.color.g, Gizmos.color.b, 0.5f);
                Gizmos.DrawWireSphere((Vector3)unit.Position, unit.Size);

                // For units on another team only, the visibility radius is also drawn around the
                // interpolated position, still at half alpha.
                if (this.PlayerUnit != null && unit.Id != this.PlayerUnit.Id)
                {
                    if (unit.Role.TeamId != this.PlayerUnit.Role.TeamId)
                    {
                        Gizmos.DrawWireSphere((Vector3)unit.Interpolation.InterpolatedPosition, unit.VisibilityRadius);
                    }
                }
            }
        }
    }
}
