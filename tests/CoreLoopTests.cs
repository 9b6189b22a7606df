using Xunit;

namespace Tests
{
	public class CoreLoopTests
	{
		/// <summary>
		/// The external config is a list of entries each for a client version range; the first range
		/// that holds the build version (both ends included) is applied, later ones are not.
		/// </summary>
		[Fact]
		public void ExternalConfigAppliesTheFirstEntryWhoseVersionRangeHoldsTheBuild()
		{
			GameConfig config = GameConfig.GetInstance();
			Assert.Equal("1.0.0", config.BuildVersion.Get());
			string local = config.AuthServerAddress.Get();
			try
			{
				config.Override(
					"<configs>" +
					"<config><minClientVersion>0.9.0</minClientVersion><maxClientVersion>0.99.99</maxClientVersion><authServerAddress>http://127.0.0.1:1</authServerAddress></config>" +
					"<config><minClientVersion>0.10.0</minClientVersion><maxClientVersion>1.0.0</maxClientVersion><authServerAddress>http://127.0.0.1:2</authServerAddress><developersBuild>true</developersBuild></config>" +
					"<config><minClientVersion>1.0.0</minClientVersion><maxClientVersion>2.0.0</maxClientVersion><authServerAddress>http://127.0.0.1:3</authServerAddress></config>" +
					"</configs>");
				Assert.Equal("http://127.0.0.1:2", config.AuthServerAddress.Get());
				Assert.True(config.DevelopersBuild.Get());

				config.Override("<configs><config><minClientVersion>1.0.1</minClientVersion><maxClientVersion>1.9.0</maxClientVersion><authServerAddress>http://127.0.0.1:4</authServerAddress></config></configs>");
				Assert.Equal("http://127.0.0.1:2", config.AuthServerAddress.Get());
			}
			finally
			{
				config.Load();
			}
			Assert.Equal(local, config.AuthServerAddress.Get());
			Assert.False(config.DevelopersBuild.Get());
		}
	}
}
