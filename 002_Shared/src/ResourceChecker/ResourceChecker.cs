/*
 * Computes a combined MD5 over the two control blobs. Each file's hex digest is appended in list
 * order, and the 64-character result is hashed again. A missing file yields null, which
 * RefreshHash reports as false.
 */
using System.Text;

namespace Shared.ResourceChecker
{
	public class ResourceChecker
	{
		private IResourceContentProvider mProvider;
		private static string[] mControlFiles = new string[] 
		{ 
			"Assets/LogicResources/Runtime/Logic/Blobs/algorithms.bytes", 
			"Assets/LogicResources/Runtime/Logic/Blobs/resources.bytes" 
		};

		public string ResourceHash { get; protected set; }


		public ResourceChecker(IResourceContentProvider provider)
		{
			mProvider = provider;
		}

		protected string CalculateHash()
		{
			string hash = string.Empty;
			foreach(var c in mControlFiles)
			{
				byte[] data = mProvider.GetResourceBytes(c);
				if (data == null)
				{
					// One missing file invalidates the whole hash instead of hashing a partial
					// set.
					return null;
				}
				hash += MD5Helper.msdnGetMd5Hash(data);
			}
			if (string.IsNullOrEmpty(hash))
			{
				return null;
			}

			return MD5Helper.msdnGetMd5Hash(Encoding.UTF8.GetBytes(hash));
		}

		public bool RefreshHash()
		{
			ResourceHash = CalculateHash();
			if (string.IsNullOrEmpty(ResourceHash)) {
				return false;
			}
			return true;
		}
	}
}
