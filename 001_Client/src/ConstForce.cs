using UnityEngine;
using PigeonCoopToolkit.Effects.Trails;

public class ConstForce : MonoBehaviour {

	public float speed;

	// Use this for initialization
	void Start () {
	
	}
	
	// Update is called once per frame
	void Update () {
		var ps = GetComponents<SmokePlume>();
		foreach (var p3 in ps) 
		{
			// This is overwritten every frame on each SmokePlume here, so the force follows the
			// object's current facing.
			p3.ConstantForce = transform.forward * speed;
		}
	}
}
