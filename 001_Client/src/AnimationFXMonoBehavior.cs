/*
 * Spawns an effect prefab at an anchor of the object this component sits on after a delay, then
 * removes only this component. Init stores the placement settings and starts SpawnEffect. After
 * the wait, SpawnEffect reads the anchor from the AnchorsManager on the same GameObject, then
 * places, turns and scales the instance. It can also parent the instance to the anchor, and it
 * gives the instance an AutoDestroy lifetime.
 */
using System.Collections;
using UnityEngine;
using Visual;
using Constants = Shared.Constants;

public class AnimationFXMonoBehavior : MonoBehaviour
{
   private GameObject _prefab;

   private Constants.AnchorType _anchorType;
   private Vector3 _fxPosition;
   private Vector3 _fxRotation;
   private Vector3 _fxScale;
   private float _offsetToCamera;
   private bool _applyParent;
   private Camera _camera;
   private float _autoDestroyTime = 1.0f;

   public void Init(GameObject prefab, Constants.AnchorType anchorType, float startTime, float autoDestroyTime, Vector3 fxPosition, Vector3 fxRotation, Vector3 fxScale, float offsetToCamera, bool applyParent)
   {
      _prefab = prefab;
      _anchorType = anchorType;
      _autoDestroyTime = autoDestroyTime;
      _fxPosition = fxPosition;
      _fxRotation = fxRotation;
      _fxScale = fxScale;
      _offsetToCamera = offsetToCamera;
      _applyParent = applyParent;
      // The coroutine is started by its name, so this call depends on that name. The coroutine
      // runs to its first yield at once, and the wait always yields, so _camera is assigned before
      // it is read.
      StartCoroutine("SpawnEffect", startTime);
      _camera = Camera.main;
   }

   public IEnumerator SpawnEffect(float delay)
   {
      yield return new WaitForSeconds(delay);

      if (_prefab != null)
      {
         AnchorsManager anchorManager = gameObject.GetComponent<AnchorsManager>();
         Transform anchor = anchorManager.GetAnchor(_anchorType);
         
         GameObject fx = Instantiate(_prefab);
         // The instance has no parent yet, so this localPosition is a world position: the anchor's
         // world position plus _fxPosition.
         fx.transform.localPosition = _fxPosition + anchor.transform.position;
         Vector3 direction = (_camera.transform.position - fx.transform.position).normalized;
         Vector3 offset = direction * _offsetToCamera;
         fx.transform.position += offset;
         fx.transform.localRotation = Quaternion.Euler(
            _fxRotation.x + anchor.transform.rotation.eulerAngles.x,
            _fxRotation.y + anchor.transform.rotation.eulerAngles.y,
            _fxRotation.z + anchor.transform.rotation.eulerAngles.z);
         fx.transform.localScale = _fxScale;

         if (_applyParent)
         {
            fx.transform.parent = anchor.transform;
         }

         fx.AddComponent<AutoDestroy>().Init(_autoDestroyTime);
         
         Destroy(this);
      }
   }
}
