/*
 * Component with one method that calls Application.Quit to close the running player.
 */
using UnityEngine;

public class QuitApplication : MonoBehaviour {

	public void Quit () {
	    Application.Quit();
	}
}
