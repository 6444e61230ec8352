// Host example: stands in for the engine's player executable. It does what that executable does and no
// more: loads the first level and runs the frame loop until Application.Quit.
using UnityEngine;

static class Program
{
	static int Main(string[] args)
	{
		// The scripts' assembly is referenced so that it lies beside this program and its types resolve.
		System.GC.KeepAlive(typeof(BootStrap));
		// Worker threads of the scripts may still be running: the player ends the process, as the engine does.
		System.Environment.Exit(PlayerLoop.Run("Boot"));
		return 0;
	}
}
