using UnityEngine;
using UnityEngine.SceneManagement;

public class FX_Demo_control : MonoBehaviour {
    public float resetTime = 0;
	// Use this for initialization
	void Start () {
    }
	
	// Update is called once per frame
	void Update () {
        // When resetTime runs out the active scene reloads, and the fresh scene brings back the
        // serialized resetTime.
        resetTime -= Time.deltaTime;
        if (resetTime <= 0)
        {
            var scene = SceneManager.GetActiveScene();
            int sceneActive = scene.buildIndex;
            SceneManager.LoadScene(sceneActive);
        }
    }
}
