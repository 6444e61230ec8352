/*
 * Opens settings.ini in the application's persistent data folder: Common.Ini is built with true
 * when the file exists, otherwise with false, and PersistentSettings.mbSettingsDirty is set.
 */
using System.IO;
using UnityEngine;
using System.Diagnostics;

public class IniHandler
{
	public static string SETTINGS_INI_FILE = "settings.ini";

	public static Common.Ini LoadSettingsIni()
	{
		string path = @Application.persistentDataPath + Path.DirectorySeparatorChar + SETTINGS_INI_FILE;
		
		if (File.Exists(path))
		{
			UnityEngine.Debug.Log("Loading " + SETTINGS_INI_FILE + " file from: " + path);
            return new Common.Ini(path, true);
		}

        UnityEngine.Debug.Log("Ini file not found, creating new one on path " + path);
        Common.Ini ini = new Common.Ini(path, false);
        PersistentSettings.mbSettingsDirty = true;
		return ini;
	}
}
