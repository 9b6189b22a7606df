/*
 * Wraps an async load of one asset of type T from a given bundle; the request starts in the
 * constructor, and keepWaiting, isDone and progress all follow that request.
 */
using Client.Utils;
using UnityEngine;

namespace AssetBundles.Operations
{
	public class LoadAssetFromBundleOperation<T> : ObjectLoadOperation<T> where T : UnityEngine.Object
	{
		private AssetBundleRequest request;


		public LoadAssetFromBundleOperation (AssetBundle bundle, string name)
		{
			request = bundle.LoadAssetAsync<T> (name);
		}

		public override bool keepWaiting {
			get {
				return !request.isDone;
			}
		}

		public override T Object {
			get {
				return (T)request.asset;
			}
		}


		public override bool isDone {
			get {
				return request.isDone;
			}
		}

		public override float progress {
			get {
				return request.progress;
			}
		}
	}
}
