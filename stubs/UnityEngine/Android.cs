// Stand-in for the Unity engine (not rebuilt): AndroidJavaObject, the bridge to the device's Java SDKs.
// The device is not rebuilt: an object is made, takes every call and answers the default value.
using System;

namespace UnityEngine
{
	public partial class AndroidJavaObject : IDisposable
	{
		public AndroidJavaObject(string className, params object[] args)
		{
		}

		public void Call(string methodName, params object[] args)
		{
		}

		public ReturnType Call<ReturnType>(string methodName, params object[] args)
		{
			return default(ReturnType);
		}

		public void Dispose()
		{
		}
	}
}
