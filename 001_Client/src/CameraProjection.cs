/*
 * Computes the ground area a camera sees by casting rays through the four screen corners onto the
 * plane y = 0. It then takes the bounds of the four hit points in x and z. The corner pixels are
 * fixed in the constructor, and GetProjection refills the private fields for every ray, point and
 * bound on each call.
 */
using UnityEngine;
using Geom2d;

public class CameraProjection
{
    private Camera _camera;

    public CameraProjection(Camera camera)
    {
        _camera = camera;

        // Corners use the camera's pixel size at construction, so a later resolution change is not
        // picked up.
        downLeftCamPoint.Set(0, 0, 0);
        downRightCamPoint.Set(_camera.pixelWidth, 0, 0);
        upLeftCamPoint.Set(0, _camera.pixelHeight, 0);
        upRightCamPoint.Set(_camera.pixelWidth, _camera.pixelHeight, 0);
    }

    public Geom2d.Rect GetProjection()
    {
        downLeft = _camera.ScreenPointToRay(downLeftCamPoint);
        downRight = _camera.ScreenPointToRay(downRightCamPoint);
        upLeft = _camera.ScreenPointToRay(upLeftCamPoint);
        upRight = _camera.ScreenPointToRay(upRightCamPoint);

        downLeftPosition = CalcProjectionPoint(downLeft);
        downRightPosition = CalcProjectionPoint(downRight);
        upLeftPosition = CalcProjectionPoint(upLeft);
        upRightPosition = CalcProjectionPoint(upRight);

        maxX = MathfUtils.Max(downLeftPosition.x, downRightPosition.x, upLeftPosition.x, upRightPosition.x);
        minX = MathfUtils.Min(downLeftPosition.x, downRightPosition.x, upLeftPosition.x, upRightPosition.x);
        maxZ = MathfUtils.Max(downLeftPosition.z, downRightPosition.z, upLeftPosition.z, upRightPosition.z);
        minZ = MathfUtils.Min(downLeftPosition.z, downRightPosition.z, upLeftPosition.z, upRightPosition.z);

        // The first two arguments are the smallest x and the largest z, followed by the x and z
        // extents.
        rect.Set(minX, maxZ, (maxX - minX), (maxZ - minZ));

        return rect;
    }

    private Vector3 CalcProjectionPoint(Ray ray)
    {
        // The cosine of the angle to straight down turns the camera height into the distance along
        // the ray that reaches y = 0. For example, height 10 at 60 degrees gives 10 / 0.5 = 20.
        // This holds only for rays that start above the plane and point below the horizon.
        angle = Vector3.Angle(Vector3.down, ray.direction);
        rayLength = ray.origin.y / Mathf.Cos(angle * Mathf.Deg2Rad);
        return ray.origin + (ray.direction * rayLength);
    }

    Vector3 downLeftPosition;
    Vector3 downRightPosition;
    Vector3 upLeftPosition;
    Vector3 upRightPosition;

    float maxX;
    float minX;
    float maxZ;
    float minZ;

    Vector3 downLeftCamPoint;
    Vector3 downRightCamPoint;
    Vector3 upLeftCamPoint;
    Vector3 upRightCamPoint;

    Geom2d.Rect rect;
    Ray downLeft;
    Ray downRight;
    Ray upLeft;
    Ray upRight;

    float angle;
    float rayLength;
}
