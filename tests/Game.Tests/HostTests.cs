using Xunit;

public class HostTests : Play
{
	[Fact]
	public void StartsSceneZeroAndLoadsScenesByNameOrScript()
	{
		Assert.StartsWith("scene 0 X_Menu_Main", Start("0"));
		Assert.StartsWith("scene 6 EndScene", Run("load EndScene"));
		Assert.StartsWith("scene 8 Bonus_Midnight", Run("load MidnightReaperBonusLevelControl"));
	}
}
