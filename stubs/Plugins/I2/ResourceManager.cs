// Stand-in for I2 Localization's resource manager (I2.Loc): holds the bundle managers that the game registers.
using System.Collections.Generic;

namespace I2.Loc
{
	public class ResourceManager
	{
		static ResourceManager s_Instance;

		public List<IResourceManager_Bundles> mBundleManagers = new List<IResourceManager_Bundles>();

		public static ResourceManager pInstance
		{
			get
			{
				if (s_Instance == null)
					s_Instance = new ResourceManager();
				return s_Instance;
			}
		}
	}
}
