/*
 * Mirrors a rectangular logic area from the update's Quad. It takes width from the P0 to P1 side
 * and height from the P1 to P2 side. It also derives the rectangle's rotation relative to
 * Direction and the offset of the quad's centroid from Center, then rounds all five values to
 * three decimals.
 */
using UnityEngine;

namespace Visual
{
    using Shared.Battle;

    public class RectLogicMonoBehavior : LogicGeometryMonoBehavior, IRectLogicGeometry
    {
        public float Width;

        public float Height;

        public float dX;
        public float dY;

        public float Rotation;

        

        private Vector3[] mPoints = new Vector3[4];

        public Geom2d.Quad Quad { get; protected set; }

        /// <summary>
        /// Sets InfoType before Init; InitBase then overwrites it from the incoming info.
        /// </summary>
        private void Awake()
        {
            InfoType = LogicInfoType.RectGeometry;
        }


        public void Init(IRectLogicGeometry from)
        {
            InitBase(from);
            UpdateLogic(from);
        }

        public void UpdateLogic(IRectLogicGeometryUpdate from)
        {
            UpdateBaseGeometry(from);

            Quad = from.Quad;

            Geom2d.Vector side_AB = Quad.P1 - Quad.P0;
            Geom2d.Vector side_BC = Quad.P2 - Quad.P1;

            Width = side_AB.Magnitude();
            Height = side_BC.Magnitude();

            Geom2d.Vector quadCenter = (Quad.P0 + Quad.P1 + Quad.P2 + Quad.P3) / 4;
            Geom2d.Vector centerDirection = quadCenter - Center;
            
            // Deviation from direction
            float directionAngle = Direction.ToDegreesAngle;
            float rectAngle = side_AB.ToDegreesAngle;
            // Example: a P0 to P1 side at 90° with Direction at 0° gives (180 + 90) % 360 = 270.
            Rotation = (180 + (rectAngle - directionAngle)) % 360;

            // Center position
            centerDirection = centerDirection.RotateDegrees(180 - rectAngle);
            dX = centerDirection.x;
            dY = centerDirection.y;

            // Rounding
            CropParam(ref Width);
            CropParam(ref Height);
            CropParam(ref dX);
            CropParam(ref dY);
            CropParam(ref Rotation);

            // mPoints keeps the unrounded corners.
            mPoints[0] = Quad.P0;
            mPoints[1] = Quad.P1;
            mPoints[2] = Quad.P2;
            mPoints[3] = Quad.P3;
        }
    }
}
