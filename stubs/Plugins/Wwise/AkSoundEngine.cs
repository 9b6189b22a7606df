// Stand-in for the Wwise sound engine (AkSoundEngine, AkBankManager, AkInitializer): accepts the calls and plays
// nothing. A bank given from memory loads when there are bytes to load.
using System;
using UnityEngine;

public enum AKRESULT
{
	AK_Success,
	AK_Fail,
	AK_InvalidParameter
}

public static class AkSoundEngine
{
	static uint s_LastBankID;

	public static AKRESULT LoadBank(IntPtr in_pInMemoryBankPtr, uint in_uInMemoryBankSize, out uint out_bankID)
	{
		out_bankID = 0;
		if (in_pInMemoryBankPtr == IntPtr.Zero || in_uInMemoryBankSize == 0)
			return AKRESULT.AK_InvalidParameter;
		out_bankID = ++s_LastBankID;
		return AKRESULT.AK_Success;
	}

	/// <summary>Returns 0, the id of no playing event: nothing plays.</summary>
	public static uint PostEvent(string in_pszEventName, GameObject in_gameObjectID)
	{
		return 0;
	}
}

public static class AkBankManager
{
	public static void LoadBank(string name, bool decodeBank, bool saveDecodedBank)
	{
	}

	public static void UnloadBank(string name)
	{
	}
}

public class AkInitializer : MonoBehaviour
{
}
