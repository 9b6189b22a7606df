using UnityEngine;

public class FPSController : MonoBehaviour {
    public Animator CamAnimator;
    public Animator WeaponAnimator;
    public float moveSpeed;

    // Use this for initialization
    void Start()
    {

    }

    // Update is called once per frame
    void Update()
    {
        // The animator controllers need bool parameters named "Running" and "Fire". These are
        // re-set every frame from the key state.
        CamAnimator.SetBool("Running", Input.GetKey(KeyCode.W));
        WeaponAnimator.SetBool("Fire", Input.GetKey(KeyCode.Space));

        // Scaled by deltaTime, so moveSpeed is in units per second.
        if (Input.GetKey(KeyCode.W))
            transform.position += transform.forward * moveSpeed * Time.deltaTime;
    }
}
