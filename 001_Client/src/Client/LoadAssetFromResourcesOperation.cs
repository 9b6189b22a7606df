/*
 * Wraps an async load of one asset of type T from Resources; the request starts in the
 * constructor, and keepWaiting, isDone and progress all follow that request.
 */
using Client.Utils;
using UnityEngine;

namespace Client
{
	public class LoadAssetFromResourcesOperation<T> : ObjectLoadOperation<T> where T : UnityEngine.Object
	{
		private ResourceRequest request;


		public LoadAssetFromResourcesOperation (string name)
		{
			request = Resources.LoadAsync<T> (name);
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
