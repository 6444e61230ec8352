/*
 * Static retry wrappers around System.IO file operations, plus helpers that render a CRC-32 hash
 * as lowercase hex. The copy, move and delete helpers wait 500 ms after each failed attempt and
 * log a warning, then an error on the last one, reporting failure through the log or a false
 * result rather than an exception. A missing source counts as success. CopyDirectory recurses
 * through CopySubFolders and CopyFiles, giving each nested call its own attempt budget.
 */
using System;
using System.IO;
using UnityEngine;
using System.Threading;

public static class DiskUtils
{
	/// <summary>
	/// Overwrites the destination. With maxAttempts 0 or less it returns false without trying.
	/// Example with 3: fail, wait, fail, wait, fail, then log an error and return false.
	/// </summary>
	public static bool CopyFile(string sourceFile, string destinationFile, int maxAttempts)
	{
		int attempts = 0;
		while(attempts < maxAttempts)
		{
			attempts++;
			try
			{
				if (File.Exists(sourceFile))
				{
					File.Copy(sourceFile, destinationFile, true);
				}
				return true;
			}
			catch(Exception)
			{
				if(attempts < maxAttempts)
				{
					Debug.LogWarning("Failed to copy file '"+sourceFile+"' to '"+destinationFile+"' on attempt "+attempts+".");
					Thread.Sleep(500);
					continue;
				}
				else
				{
					Debug.LogError("Failed to copy file '"+sourceFile+"' to '"+destinationFile+"' on attempt "+attempts+".");
					break;
				}
			}
		}
		return false;
	}

    /// <summary>
    /// Subfolders are copied before files. Both helpers catch their own errors, so this loop's
    /// retries mostly cover the existence check and directory creation.
    /// </summary>
    public static void CopyDirectory( string sourceDirectory, string targetDirectory, int maxAttempts )
    {
	    int attempts = 0;
	    while(attempts < maxAttempts)
	    {
		    attempts++;
		    try
		    {
			    if ( Directory.Exists(sourceDirectory))
			    {
				    if ( !Directory.Exists(targetDirectory) )
				    {
					    Directory.CreateDirectory(targetDirectory);
				    }

				    CopySubFolders(sourceDirectory, targetDirectory, maxAttempts);

				    CopyFiles(sourceDirectory, targetDirectory, maxAttempts);
			    }
			    break;
		    }
		    catch(Exception)
		    {
			    if(attempts < maxAttempts)
			    {
				    Debug.LogWarning("Failed to create directory '"+targetDirectory+"' on attempt "+attempts+".");
				    Thread.Sleep(500);
				    continue;
			    }
			    else
			    {
				    Debug.LogError("Failed to create directory '"+targetDirectory+"' on attempt "+attempts+".");
				    break;
			    }
		    }
	    }
    }
    
    /// <summary>
    /// Copies top-level files only, each with its own CopyFile retries. It returns true once
    /// listing and the loop finish, whatever the individual copies returned.
    /// </summary>
    public static bool CopyFiles( string sourceFolder, string destinationFolder, int maxAttempts )
    {
        string[] files = null;
        int attempts = 0;
	    while(attempts < maxAttempts)
	    {
		    attempts++;
		    try
		    {
			    files = Directory.GetFiles(sourceFolder);
			    foreach (string file in files)
			    {
				    string name = Path.GetFileName(file);
				    string dest = Path.Combine(destinationFolder, name);
				    CopyFile( file, dest, maxAttempts );
			    }
			    return true;
		    }
		    catch(Exception)
		    {
			    if(attempts < maxAttempts)
			    {
				    Debug.LogWarning("Failed to list files in directory '"+sourceFolder+"' on attempt "+attempts+".");
				    Thread.Sleep(500);
				    continue;
			    }
			    else
			    {
				    Debug.LogError("Failed to list files in directory '"+sourceFolder+"' on attempt "+attempts+".");
				    break;
			    }
		    }
	    }
	    return false;
    }
    
    /// <summary>
    /// Sends each subdirectory back through CopyDirectory, so the copy reaches any depth.
    /// </summary>
    public static bool CopySubFolders( string sourceFolder, string destinationFolder, int maxAttempts )
    {
        string[] folders = null;
        int attempts = 0;
	    while(attempts < maxAttempts)
	    {
		    attempts++;
		    try
		    {
			    folders = Directory.GetDirectories(sourceFolder);
			    foreach (string folder in folders)
			    {
				    string name = Path.GetFileName(folder);
				    string dest = Path.Combine(destinationFolder, name);
				    CopyDirectory( folder, dest, maxAttempts );
			    }
			    return true;
		    }
		    catch(Exception)
		    {
			    if(attempts < maxAttempts)
			    {
				    Debug.LogWarning("Failed to list sub directories in directory '"+sourceFolder+"' on attempt "+attempts+".");
				    Thread.Sleep(500);
				    continue;
			    }
			    else
			    {
				    Debug.LogError("Failed to list sub directories in directory '"+sourceFolder+"' on attempt "+attempts+".");
				    break;
			    }
		    }
	    }
	    return false;
    }

    /// <summary>
    /// Opens with FileShare.ReadWrite so a file another handle has open for writing can still be
    /// read. It makes up to three attempts with 500 ms waits and rethrows the third failure. Each
    /// hash byte becomes two hex digits.
    /// </summary>
    public static string CalculateCrc32(string fileName)
    {
	    Crc32 crc32 = new Crc32();
	    int attempts = 0;
	    while(true)
	    {
		    attempts++;
		    try
		    {
			    String hash = String.Empty;
			    using (FileStream stream = File.Open(fileName, System.IO.FileMode.Open, System.IO.FileAccess.Read, System.IO.FileShare.ReadWrite))
			    {
				    foreach (byte b in crc32.ComputeHash(stream)) 
				    { 
					    hash += b.ToString("x2").ToLower();
			    	}
			    }
			    return hash;
		    }
		    catch(System.Exception)
		    {
			    if(attempts < 3)
			    {
				    Debug.LogWarning("Failed to calculate CRC of file "+fileName+". Attempt "+attempts);
				    // if it fails, wait a moment, then try again
				    System.Threading.Thread.Sleep(500);
			    }
			    else
			    {
				    Debug.LogError("Failed to calculate CRC of file "+fileName+". Attempt "+attempts);
				    throw;
			    }

		    }
	    }
    }

    /// <summary>
    /// No retries, so exceptions reach the caller. DiskThread rewinds its stream to position 0
    /// before calling this.
    /// </summary>
    public static string CalculateCrc32(Stream stream)
    {
	    Crc32 crc32 = new Crc32();
	    String hash = String.Empty;
	    foreach (byte b in crc32.ComputeHash(stream)) 
	    { 
		    hash += b.ToString("x2").ToLower();
	    }
	    return hash;
    }
    
    /// <summary>
    /// Hashes only the count bytes starting at offset.
    /// </summary>
    public static string CalculateCrc32(byte[] buffer, int offset, int count)
    {
	    Crc32 crc32 = new Crc32();
	    String hash = String.Empty;
	    foreach (byte b in crc32.ComputeHash(buffer, offset, count)) 
	    { 
		    hash += b.ToString("x2").ToLower();
	    }
	    return hash;
    }

	/// <summary>
	/// A file that is already absent counts as deleted.
	/// </summary>
	public static bool DeleteFile(string fileName, int maxAttempts)
	{
		int attempts = 0;
		while(attempts < maxAttempts)
		{
			attempts++;
			try
			{
				if (File.Exists(fileName))
				{
					File.Delete(fileName);
				}
				return true;
			}
			catch(Exception)
			{
				if(attempts < maxAttempts)
				{
					Debug.LogWarning("Failed to delete file '"+fileName+"' on attempt "+attempts+".");
					Thread.Sleep(500);
					continue;
				}
				else
				{
					Debug.LogError("Failed to delete file '"+fileName+"' on attempt "+attempts+".");
					break;
				}
			}
		}
		return false;
	}
	
	/// <summary>
	/// A missing source counts as success. File.Move throws when the destination already exists, so
	/// that case uses up attempts and ends in false.
	/// </summary>
	public static bool MoveFile(string sourceFile, string destinationFile, int maxAttempts)
	{
		int attempts = 0;
		while(attempts < maxAttempts)
		{
			attempts++;
			try
			{
				if (File.Exists(sourceFile))
				{
					File.Move(sourceFile, destinationFile);
				}
				return true;
			}
			catch(Exception)
			{
				if(attempts < maxAttempts)
				{
					Debug.LogWarning("Failed to move file '"+sourceFile+"' to '"+destinationFile+"' on attempt "+attempts+".");
					Thread.Sleep(500);
					continue;
				}
				else
				{
					Debug.LogError("Failed to move file '"+sourceFile+"' to '"+destinationFile+"' on attempt "+attempts+".");
					break;
				}
			}
		}
		return false;
	}
}
