/*
 * Moves a projectile a fixed step each frame and shrinks it until it reaches Destiny. It then
 * spawns the explosion prefab once, keeps shrinking, and destroys itself 0.4 s later.
 * ProjectileSpawn sets Dir and Destiny right after Instantiate.
 */
using UnityEngine;

public class ProjectileMover : MonoBehaviour {
	public Vector3 Dir;
	public float speed;
	public Vector3 Destiny;
	private float deathTimer;
	public GameObject explosion;
	private bool moving = true;

	void Start () {
	}

	void Update () {
		if (moving) {
			// Steps are per frame, not per second: scale drops by 0.01 and position moves speed *
			// Dir each frame, so travel speed depends on frame rate and on Dir's length.
			transform.localScale = new Vector3 (transform.localScale.x - 0.01f, transform.localScale.y - 0.01f, transform.localScale.z - 0.01f);
			transform.position = new Vector3 (transform.position.x + speed * Dir.x, transform.position.y + speed * Dir.y, transform.position.z + speed * Dir.z);
			// Arrival needs each axis within 0.1 of Destiny, or the projectile having moved
			// past the target along its direction of travel.
			if ((Mathf.Abs (transform.position.x - Destiny.x) < 0.1f
				&& Mathf.Abs (transform.position.y - Destiny.y) < 0.1f
				&& Mathf.Abs (transform.position.z - Destiny.z) < 0.1f)
				|| Vector3.Dot (Destiny - transform.position, speed * Dir) < 0f) {
				// The explosion appears offset by (+0.4, +0.4, −0.1) from the projectile, with no
				// rotation.
				Vector3 explosionPos = new Vector3 (transform.position.x + 0.4f, transform.position.y + 0.4f, transform.position.z - 0.1f);
				Instantiate (explosion, explosionPos, Quaternion.Euler (0f, 0f, 0f));
				moving = false;
			}
		}
		if (!moving) {
			// Shrinking stops once x scale drops below 0, but destruction still follows 0.4 s
			// after arrival.
			if (transform.localScale.x >= 0f) {
				transform.localScale = new Vector3 (transform.localScale.x - 0.01f, transform.localScale.y - 0.01f, transform.localScale.z - 0.01f);
			}
			deathTimer += Time.deltaTime;
			if (deathTimer >= 0.4f) {
				Destroy (gameObject);
			}
		}
	}
}
