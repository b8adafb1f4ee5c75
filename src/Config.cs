/// <summary>
/// Holds compile-time constants: the firmware and database info JSON endpoints, a development tag
/// and a patch version string.
/// </summary>
public static class Config
{
    const bool IsDEV = false;

    // PROD
    public const string FW_INFO_URL = "https://firmware-data.example/7000i/info/fw_info.json";

    public const string DB_INFO_URL = "https://firmware-data.example/7000i/info/db_info.json";

    public const string DEV_TAG = "";
    public const string PATCH_VERSION = "4";
}
