/*
 * Places an effect owned by an FXBehaviour relative to a target transform. Init reads the camera,
 * sets the starting direction and scale once, places the effect and applies the position. Update
 * then keeps following the target while FollowTarget is set and refreshes the effect's child
 * UpdateComponents itself. Camera must be assigned before Init. Rotation follows the target only
 * when LookDirection is None.
 */
using Client;
using static Shared.Battle.Common;
using UnityEngine;
using Visual;

public class FollowTransform
{
    Visual.FXBehaviour mOwner;

    public Transform Target;
    public bool FollowTarget;
    public bool IgnoreRotationX;
    public bool IgnoreRotationY;
    public bool IgnoreRotationZ;
    public Vector3 LocalPosition;
    public Quaternion LocalRotation;
    public Vector3 LocalScale;
    public float CameraZOffset;
    public FxLookDirection LookDirection;
    public float DirectionToCaster;
    public Camera Camera;

    public FollowTransform(Visual.FXBehaviour owner)
    {
        mOwner = owner;
    }
    
    Transform mainCameraTransform;

    UpdateComponent[] updateComponents;

    public void OnStart()
    {
        // Switches each child UpdateComponent to external updates so that Update below drives its
        // Refresh; this must run before Update for them to be refreshed.
        updateComponents = mOwner.GetComponentsInChildren<UpdateComponent>();
        for (int i = 0; i < updateComponents.Length; i++)
        {
            updateComponents[i].ExternalUpdate = true;
        }
    }

    public void Reset()
    {
        // With no target, UpdateTransform leaves the position as it is.
        Target = null;
    }

    public void Init()
    {
        mainCameraTransform = Camera.transform;
        InitTransform();
        UpdateTransform();
        mOwner.ApplyPosition();
    }

    public void Update()
    {
        if (FollowTarget)
        {
            UpdateTransform();
        }

        if (updateComponents != null && updateComponents.Length > 0)
        {
            for (int i = 0; i < updateComponents.Length; i++)
            {
                updateComponents[i].Refresh();
            }
        }
    }

    void UpdateTransform()
    {
        if (Target != null)
        {
            // The offset runs along the camera's backward axis, so a CameraZOffset of 0.5 moves
            // the effect 0.5 units toward the camera.
            mOwner.Position = Target.TransformPoint(LocalPosition) + mainCameraTransform.TransformDirection(new Vector3(0, 0, -CameraZOffset));
            if (LookDirection == FxLookDirection.None)
            {
                SetupNonDirection();
            }
        }
    }

    private void SetupNonDirection()
    {
        // Copies the target's Euler angles, zeroes the ignored axes and applies LocalRotation
        // after them.
        Vector3 euler = Target.rotation.eulerAngles;
        if (IgnoreRotationX)
        {
            euler.x = 0;
        }

        if (IgnoreRotationY)
        {
            euler.y = 0;
        }

        if (IgnoreRotationZ)
        {
            euler.z = 0;
        }

        mOwner.Rotation = Quaternion.Euler(euler) * LocalRotation;
    }

    void InitTransform()
    {
        switch (LookDirection)
        {
            case FxLookDirection.FromCaster:
                // Faces the effect away from or toward the caster: the logic angle turned into the
                // view's yaw, offset by 90 degrees either way.
                mOwner.SetDirection(-DirectionToCaster - 90);
                break;
            // With DirectionToCaster 30, FromCaster sets -120 and ToCaster sets 60.
            case FxLookDirection.ToCaster:
                mOwner.SetDirection(-DirectionToCaster + 90);
                break;
            case FxLookDirection.None:
                if (Target != null)
                {
                    SetupNonDirection();
                }
                break;
        }
        mOwner.Scale = LocalScale;
    }
}
