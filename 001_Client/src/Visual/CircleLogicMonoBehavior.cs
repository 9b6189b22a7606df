/*
 * Mirrors a circle geometry from battle logic into public fields: Radius, plus dX and dY, the
 * circle centre's offset from Center rotated by minus this object's direction angle. Init runs
 * base setup and then the same UpdateLogic that later updates call, with values passed through the
 * base CropAngle and CropParam.
 */
using Geom2d;
using Shared.Battle;
using UnityEngine;

namespace Visual
{
  public class CircleLogicMonoBehavior : LogicGeometryMonoBehavior, ICircleLogicGeometry
  {
    public Circle Circle { get; protected set; }
    public float Radius;
    public float dX;
    public float dY;

    private void Awake()
    {
      InfoType = LogicInfoType.CircleGeometry;
    }

    public void Init(ICircleLogicGeometry from)
    {
      InitBase(from);
      UpdateLogic(from);
    }

    public void UpdateLogic(ICircleLogicGeometryUpdate from)
    {
      UpdateBaseGeometry(from);

      Circle = from.Circle;

      Radius = Circle.Radius;
      float cropAngle = this.Direction.ToDegreesAngle;
      CropAngle(ref cropAngle);

      var d = (Circle.Position - Center).RotateDegrees(-cropAngle);
      dX = d.x;
      dY = d.y;

      CropParam(ref Radius);
      CropParam(ref dX);
      CropParam(ref dY);
    }
  }
}
