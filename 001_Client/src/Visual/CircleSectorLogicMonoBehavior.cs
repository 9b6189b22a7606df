/*
 * Mirrors a circle-sector geometry into public fields: Radius, Angle, and the sector's Rotation
 * and centre offset dX and dY, both taken relative to this object's direction. Init runs base
 * setup and then UpdateLogic, which later updates call directly; angles pass through the base
 * CropAngle and every field through CropParam.
 */
using Geom2d;
using Shared.Battle;
using UnityEngine;

namespace Visual
{
  // SECTOR TYPE
  public class CircleSectorLogicMonoBehavior : LogicGeometryMonoBehavior, ICircleSectorLogicGeometry
  {
    public CircleSector Sector { get; protected set; }
    public float Radius;
    public float Angle;
    public float dX;
    public float dY;
    public float Rotation;

    private void Awake()
    {
      InfoType = LogicInfoType.CircleSectorGeometry;
    }

    public void Init(ICircleSectorLogicGeometry from)
    {
      InitBase(from);
      UpdateLogic(from);
    }

    public void UpdateLogic(ICircleSectorLogicGeometryUpdate from)
    {
      UpdateBaseGeometry(from);
      Sector = from.Sector;

      Radius = Sector.Radius;
      Angle = Sector.AngleDegrees;

      float cropAngle = this.Direction.ToDegreesAngle; 
      float sectorAngle = Sector.Direction.ToDegreesAngle;
      CropAngle(ref cropAngle);
      CropAngle(ref sectorAngle);
      // For angles in [0, 360) the added 360 keeps the sum positive, so % gives a value in [0,
      // 360): sector 30 and object 350 give (360 + 30 - 350) % 360 = 40.
      Rotation = (360f + sectorAngle - cropAngle) % 360f;
      CropAngle(ref Rotation);

      // The offset is rotated by minus the object's direction, so it shares the frame of Rotation.
      var d = (Sector.Position - Center).RotateDegrees(-cropAngle);
      dX = d.x;
      dY = d.y;

      CropParam(ref Radius);
      CropParam(ref Angle);
      CropParam(ref dX);
      CropParam(ref dY);
      CropParam(ref Rotation);
    }
  }
}
