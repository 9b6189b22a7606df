// Stand-in for the in-game log viewer plug-in (Reporter): draws nothing.
using UnityEngine;

public class Reporter : MonoBehaviour
{
	public void OnGUIDraw()
	{
	}
}
