/*
 * Loads one folder of schematics into a list of CopyPasteEntry objects. Load first converts legacy
 * .custom files to the current copy-paste extension. It then creates an entry for every file with
 * the current extension, names the entry after the file without its extension, and lets the entry
 * load itself from the folder path.
 */
using System.Collections.Generic;
using System.IO;
using UnityEngine;

public class SchematicLibraryFolder
{
    public string mName;
    
    public List<CopyPasteEntry> maSchematics;

    public SchematicLibraryFolder()
    {
    }

    public void Load(string cpPath, string lName)
    {
        mName = lName;

        if(maSchematics != null)
            Debug.LogError("Error, you didn't clear down the library before Load?");

        maSchematics = new List<CopyPasteEntry>();

        DirectoryInfo info = new DirectoryInfo(cpPath);
        FileInfo[] allFiles2 = info.GetFiles("*.custom");

        // Rename any .custom files in schematics folder
        if (allFiles2.Length > 0)
        {
            Debug.Log("Renaming " + allFiles2.Length + " outdated customs in folder " + cpPath);
        }
        for (int i = 0; i < allFiles2.Length; ++i)
        {
            string NewFilename = allFiles2[i].FullName;
            int length = NewFilename.Length;
            // '.custom' is seven characters long, so 'Arch.custom' becomes 'Arch' before the
            // current extension is appended.
            NewFilename = NewFilename.Remove(length - 7, 7);
            NewFilename += CopyPasteManager.COPY_PASTE_EXT;

            // A current schematic of the same name is kept, not replaced by the old one.
            if (File.Exists(NewFilename))
                continue;

            Debug.Log("Copying [" + allFiles2[i].FullName + "] to [" + NewFilename + "]");
            File.Copy(allFiles2[i].FullName, NewFilename, true);

            // The old file is deleted only after the copy succeeds. When the new name already
            // exists, the old .custom file is left in place and is not listed below.
            File.Delete(allFiles2[i].FullName);
        }

        FileInfo[] allFiles = info.GetFiles("*" + CopyPasteManager.COPY_PASTE_EXT);
        for(int i = 0; i < allFiles.Length; ++i)
        {
            CopyPasteEntry entry = new CopyPasteEntry();
            entry.mName = allFiles[i].Name;
            int length = entry.mName.Length;
            entry.mName = entry.mName.Remove(length - CopyPasteManager.COPY_PASTE_EXT.Length, CopyPasteManager.COPY_PASTE_EXT.Length);

            string tempPath = cpPath;
            entry.Load(tempPath);

            maSchematics.Add(entry);
        }

        Debug.Log("Schematic Folder [" + mName + "] loaded " + allFiles.Length + " entries.");
    }
}
