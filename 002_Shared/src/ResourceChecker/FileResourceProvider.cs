/*
 * Reads resource files from disk, relative to the folder given at construction, and returns null
 * when the combined path does not exist.
 */
using System.IO;

namespace Shared.ResourceChecker
{
	public class FileResourceProvider : IResourceContentProvider
	{
		private string mDataSubFolder;
		
		public FileResourceProvider(string dataSubFolder)
		{
			mDataSubFolder = dataSubFolder;
		}
		
		byte[] IResourceContentProvider.GetResourceBytes(string name)
		{
			string path = Path.Combine(mDataSubFolder, name);
			if (File.Exists(path))
			{
				byte[] data = File.ReadAllBytes(path);
				return data;
			}
			return null;
		}
	}
}
