using System;
using System.Diagnostics;
using System.IO;

/// <summary>
/// Shows a file in the desktop's file browser.
/// </summary>
public static class FileExplore
{
	/// <summary>
	/// Opens the folder holding path, with the file selected where the browser can do that.
	/// </summary>
	public static void OpenInFileBrowser(string path)
	{
		string lFolder = Directory.Exists(path) ? path : Path.GetDirectoryName(path);
		if (Environment.OSVersion.Platform == PlatformID.Win32NT)
			Process.Start("explorer.exe", "/select,\"" + path + "\"");
		else if (Environment.OSVersion.Platform == PlatformID.MacOSX)
			Process.Start("open", "-R \"" + path + "\"");
		else
			Process.Start("xdg-open", "\"" + lFolder + "\"");
	}
}
