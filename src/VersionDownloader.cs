using Newtonsoft.Json;
using System;
using System.IO;
using System.Net.Http;
using System.Threading.Tasks;
using UnityEngine;

/// <summary>
/// Reads the newest versions from the firmware server and stores every file they name under
/// patch4/, where UIManager looks for them. FW_INFO_URL and DB_INFO_URL in the environment replace
/// Config's addresses.
/// </summary>
public class VersionDownloader : MonoBehaviour
{
    void Start()
    {
        string fwInfoUrl = Environment.GetEnvironmentVariable("FW_INFO_URL") ?? Config.FW_INFO_URL;
        string dbInfoUrl = Environment.GetEnvironmentVariable("DB_INFO_URL") ?? Config.DB_INFO_URL;
        _ = Task.Run(() =>
        {
            ModelManager model = Singleton<ModelManager>.Instance;
            try
            {
                using HttpClient client = new HttpClient();
                Root root = JsonConvert.DeserializeObject<Root>(client.GetStringAsync(fwInfoUrl).Result);
                VersionInfo db = JsonConvert.DeserializeObject<VersionInfo>(client.GetStringAsync(dbInfoUrl).Result);
                foreach (VersionInfo file in root.files)
                {
                    Download(client, fwInfoUrl, file.type + "_" + file.name + "/" + file.file_name);
                }
                Download(client, dbInfoUrl, "db/" + db.file_name);

                model.Enqueue(() =>
                {
                    model.LocalVersionInfoDB.Set(db);
                    model.LocalVersion.Set(root);
                    model.IsNetwork.Set(true);
                    Singleton<UIManager>.Instance.InitUsb();
                });
            }
            catch (Exception ex)
            {
                Debug.LogError("Version download error: " + ex.Message);
                model.Enqueue(() => model.IsNetwork.Set(false));
            }
        });
    }

    /// <summary>
    /// Fetches the file at the path beside the info file and stores it at the same path under patch4/.
    /// </summary>
    static void Download(HttpClient client, string infoUrl, string path)
    {
        string target = FileUtil.GetPath("patch" + Config.PATCH_VERSION + "/" + path);
        Directory.CreateDirectory(Path.GetDirectoryName(target));
        File.WriteAllBytes(target, client.GetByteArrayAsync(new Uri(new Uri(infoUrl), path)).Result);
    }
}
