/*
 * Fires a projectile prefab from this object toward targetObject on a timer. Each shot gets the
 * unnormalised direction and the target's position at firing time.
 */
using UnityEngine;

public class ProjectileSpawn : MonoBehaviour {
	public GameObject projectile;
	private float deltaTime;
	private Transform emittingObject;
	public Transform targetObject;

	void Start () {
		emittingObject = transform;
	}

	void Update () {
		deltaTime += Time.deltaTime;
		// The timer restarts at 0.05 rather than 0, so the first shot comes at 0.55 s and later
		// shots every 0.5 s.
		if (deltaTime >= 0.55f) {
			deltaTime = 0.05f;
			Vector3 from = emittingObject.position;
			Vector3 to = targetObject.position;
			float dx = from.x - to.x;
			float dz = from.z - to.z;
			float dy = from.y - to.y;
			// The spawn point is shifted −0.1 in y and +0.05 in z, while Dir is computed from the
			// unshifted position.
			Vector3 spawnPos = new Vector3 (transform.position.x, transform.position.y - 0.1f, transform.position.z + 0.05f);
			GameObject shot = Instantiate (projectile, spawnPos, Quaternion.Euler (0f, 0f, 0f));
			// Dir keeps the full distance as its length; with a target 10 units away and speed
			// 0.01, ProjectileMover moves 0.1 per frame.
			shot.GetComponent<ProjectileMover> ().Dir = new Vector3 (-dx, -dy, -dz);
			shot.GetComponent<ProjectileMover> ().Destiny = new Vector3 (to.x, to.y, to.z);
		}
	}

	/// <summary>
	/// Elevation angle in degrees: flat 3 and dy 4 give acos(3/5) ≈ 53.13°, which is negated when
	/// dy is negative.
	/// </summary>
	private float countZPlease () {
		Vector3 from = emittingObject.position;
		Vector3 to = targetObject.position;
		float dx = from.x - to.x;
		float dz = from.z - to.z;
		float dy = from.y - to.y;
		float flat = Mathf.Sqrt (dx * dx + dz * dz);
		float full = Mathf.Sqrt (dy * dy + flat * flat);
		float angle = Mathf.Rad2Deg * Mathf.Acos (flat / full);
		if (dy < 0f) {
			angle = -angle;
		}
		return angle;
	}

	/// <summary>
	/// Heading in the xz plane: dx = 4 and dz = 3 give acos(4/5) ≈ 36.87°, which is negated when
	/// the source's z exceeds the target's.
	/// </summary>
	private float countYPlease () {
		Vector3 from = emittingObject.position;
		Vector3 to = targetObject.position;
		float dx = from.x - to.x;
		float dz = from.z - to.z;
		float flat = Mathf.Sqrt (dx * dx + dz * dz);
		float angle = Mathf.Rad2Deg * Mathf.Acos (dx / flat);
		if (from.z - to.z > 0f) {
			angle = -angle;
		}
		return angle;
	}
}
