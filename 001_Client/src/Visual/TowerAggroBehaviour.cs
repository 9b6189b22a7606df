/*
 * Draws a tower's aggro feedback. UpdateState moves the object onto the ground anchor, shows or
 * hides a radius ring whose material matches the aggro state, and stores the current target.
 * Update then draws a line from the cast anchor to that target every frame.
 */
namespace Visual
{
    using UnityEngine;
    public class TowerAggroBehaviour : MonoBehaviour
    {
        public enum AggroState
        {
            None            = 0,
            Visible         = 1,
            PossibleTarget  = 2,
            CurrentTarget   = 3
        }

        public Transform            CastAnchor;
        public Transform            GroundAnchor;

        public Shared.ID<Shared.Battle.IEntity>          TowerID;

        public Renderer RadiusRing;
        public LineRenderer LineRenderer;

        public Material VisibleMaterial;
        public Material PossibleTargetMaterial;
        public Material AttackingMaterial;

        AggroState state;

        Transform   targetAnchor;

        void Awake()
        {
        }

        public void UpdateState(AggroState newState, float aggroRadius, Transform currentTargetAnchor)
        {
            transform.position      = GroundAnchor.transform.position;
            transform.rotation      = GroundAnchor.transform.rotation;

            state = newState;
            // None hides the ring; each other state shows it with its own material.
            switch(state)
            {
            case AggroState.None:
                RadiusRing.enabled = false;
                break;
            case AggroState.Visible:
                RadiusRing.enabled = true;
                RadiusRing.material = VisibleMaterial;
                break;
            case AggroState.CurrentTarget:
                RadiusRing.enabled = true;
                RadiusRing.material = AttackingMaterial;
                break;
            case AggroState.PossibleTarget:
                RadiusRing.enabled = true;
                RadiusRing.material = PossibleTargetMaterial;
                break;
            }

            // The ring is scaled uniformly by the radius, so a radius of 6 gives a scale of (6, 6,
            // 6); the object's own scale is reset to 1 so that only the ring's scale sets its
            // size.
            RadiusRing.transform.localScale = new UnityEngine.Vector3(aggroRadius, aggroRadius, aggroRadius);
            transform.localScale = new UnityEngine.Vector3(1.0f, 1.0f, 1.0f);

            targetAnchor = currentTargetAnchor;
        }

        void Update()
        {
            // Unity's null check is also true for a destroyed target, so the line is hidden when
            // the target has been destroyed.
            if(targetAnchor != null)
            {
                LineRenderer.enabled = true;
                LineRenderer.SetPosition(0, CastAnchor.position);
                LineRenderer.SetPosition(1, targetAnchor.position);
            }
            else
            {
                LineRenderer.enabled = false;
            }
        }
    }
}
