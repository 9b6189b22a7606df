/*
 * Empty MonoBehaviour component with no fields or behaviour of its own.
 */
using Client;
using UnityEngine;
using MobaUI;

namespace Client
{
	public class LobbySceneManager : MonoBehaviour
	{

	}
}
