/*
 * Starts the Boot scene and waits for the main menu camera, checking the bootstrap object is gone
 * and command line arguments were stored.
 */
using UnityEngine;
using Xunit;

public class StartTests
{
	[Fact]
	public void BootStrapStoresTheCommandLineAndLoadsTheMainMenu()
	{
		Game.Start("Boot");
		Assert.NotNull(GameObject.Find("BootStrap"));
		Assert.True(Game.RunUntil(() => GameObject.Find("Main Camera") != null, 10));
		Assert.NotNull(GameObject.Find("Main Camera").GetComponent<MainMenuCamScript>());
		Assert.Null(GameObject.Find("BootStrap"));
		Assert.NotEmpty(BootStrap.CommandLineArgs);
	}
}
