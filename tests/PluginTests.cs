using I2.Loc;
using Xunit;

namespace Tests
{
	public class PluginTests
	{
		[Fact]
		public void ScriptLocalizationReadsTermsFromTheTermsFile()
		{
			Assert.Equal("OK", ScriptLocalization.common.ok_button_text);
			Assert.Equal("Level 7", string.Format(ScriptLocalization.Get("battle/scoreboard/level_format"), 7));
		}
	}
}
