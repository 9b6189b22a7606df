// Stand-in for the Unity engine (not rebuilt): AndroidJavaObject. The player is not an Android one and
// has no Java runtime, so making one fails, as it does on every other platform.
using System;

namespace UnityEngine
{
	public partial class AndroidJavaObject : IDisposable
	{
		public AndroidJavaObject(string className, params object[] args)
		{
			throw new Exception("AndroidJavaObject: no Java runtime on this platform, class " + className);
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
