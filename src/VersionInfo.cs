using System;
using System.Collections.Generic;

/// <summary>
/// One entry of fw_info.json or db_info.json, or one version line of the device.
/// </summary>
public class VersionInfo
{
    public string type;
    public string name;
    public string file_name;
    public string current_version;

    /// <summary>
    /// Compares part by part, so "1.10.0" is above "1.9.0".
    /// </summary>
    public static Version GetVersion(string version)
    {
        return Version.Parse(version);
    }
}

/// <summary>
/// fw_info.json: the files to download and the newest firmware and image versions.
/// </summary>
public class Root
{
    public List<VersionInfo> files;
    public VersionInfo firmwareDevice;
    public VersionInfo imageDevice;
}
