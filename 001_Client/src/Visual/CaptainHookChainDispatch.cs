/*
 * Draws a dispatch as a two-point chain from the source anchor to the dispatch's current position,
 * and tiles the chain texture by the source-to-target distance so link size stays constant as the
 * chain stretches. Optionally the dispatch is pinned to the target anchor each frame after the
 * base movement.
 */
using Utils;
using UnityEngine;

namespace Visual
{
    public class CaptainHookChainDispatch : DispatchBehaviour
    {
        [SerializeField]
        private LineRenderer mLineRenderer;
        [SerializeField]
        private bool mUseTargetPosition;
        [SerializeField]
        private float mTileFactor = 1.0f;

        private Material mChainMaterial;

        protected override void OnAwake()
        {
            base.OnAwake();

            // Renderer.material gives this renderer its own material instance, so the texture
            // scale set each frame affects only this chain.
            mChainMaterial = mLineRenderer.material;
        }

        public override void Play()
        {
            if (mLineRenderer == null)
            {
                Log.i("CaptainHookChainDispatch.StartDispatch: _lineRenderer == null");
                return;
            }

            if (mChainMaterial == null)
            {
                Log.i("CaptainHookChainDispatch.StartDispatch: _chainMaterial == null");
                return;
            }

            base.Play();
        }

        protected override void OnUpdate()
        {
            base.OnUpdate();

            // This runs after base.OnUpdate has placed the dispatch, so it overrides the move
            // controller's position.
            if (mUseTargetPosition)
            {
                Position = _targetAnchorTransform.Position;
            }

            if (mLineRenderer == null)
            {
                Log.i("CaptainHookChainDispatch.StartDispatch: _lineRenderer == null");
                return;
            }

            mLineRenderer.SetPosition(0, _sourceAnchorTransform.Position);
            mLineRenderer.SetPosition(1, Position);

            // Tiling uses the source-to-target anchor distance, not the drawn segment length. For
            // example, a distance of 5 with mTileFactor 2 repeats the texture 10 times along the
            // line.
            float distance = (_sourceAnchorTransform.Position - _targetAnchorTransform.Position).magnitude;

            if (mChainMaterial == null)
            {
                Log.i("CaptainHookChainDispatch.StartDispatch: _chainMaterial == null");
                return;
            }

            mChainMaterial.mainTextureScale = new Vector2(distance * mTileFactor, mChainMaterial.mainTextureScale.y);
        }
    }
}
