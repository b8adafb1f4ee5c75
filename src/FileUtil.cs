/*
 * Builds paths under Application.persistentDataPath; GetPathFileType returns the first file in
 * such a folder that matches a pattern, and throws when none matches.
 */
using System.IO;
using UnityEngine;

public static class FileUtil
{
    public static string GetPath(string relative)
    {
        return Path.Combine(Application.persistentDataPath, relative);
    }

    public static string GetPathFileType(string folder, string pattern)
    {
        return Directory.GetFiles(GetPath(folder), pattern)[0];
    }
}
