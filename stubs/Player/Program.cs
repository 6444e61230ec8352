// Host example: stands in for the engine's player executable. It does what that executable does and no
// more: loads the first level and runs the frame loop until Application.Quit.
using UnityEngine;

static class Program
{
	static int Main(string[] args)
	{
		// The scripts' assembly is referenced so that it lies beside this program and its types resolve.
		System.GC.KeepAlive(typeof(BootStrap));
		return PlayerLoop.Run("Boot");
	}
}
