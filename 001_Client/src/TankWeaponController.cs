/*
 * Space fires: the attached Animation plays and a projectile spawns at the Nozzle's position and
 * rotation.
 */
using UnityEngine;

public class TankWeaponController : MonoBehaviour
{
    public TankProjectile ProjectilePrefab;
    public Transform Nozzle;
    private Animation _animation;
    private void Awake()
    {
        _animation = GetComponent<Animation>();
    }

	// Update is called once per frame
    private void Update()
    {
        // No shot is taken while the clip is still playing, which limits fire to one shot per
        // playback.
        if (!_animation.isPlaying && Input.GetKeyDown(KeyCode.Space))
        {
            _animation.Play();
            Instantiate(ProjectilePrefab, Nozzle.position, Nozzle.rotation);
        }
    }
}
