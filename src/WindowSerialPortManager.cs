using Newtonsoft.Json;
using System;
using System.Text;
using System.Threading.Tasks;
using UnityEngine;

/// <summary>
/// Reads the device's type and versions whenever a port is chosen. The port is read off the main
/// thread; the results reach the model through ModelManager.Enqueue.
/// </summary>
public class WindowSerialPortManager : MonoBehaviour
{
    private void OnEnable()
    {
        SerialPortManager.PortChanged += OnPortChanged;
    }
    private void OnDisable()
    {
        SerialPortManager.PortChanged -= OnPortChanged;
    }

    void OnPortChanged(string portName)
    {
        if (portName == "")
        {
            return;
        }
        _ = Task.Run(() => CheckVersion(portName));
    }

    /// <summary>
    /// "###0" is answered with four JSON lines: device type, firmware, image and course DB version.
    /// </summary>
    void CheckVersion(string portName)
    {
        ModelManager model = Singleton<ModelManager>.Instance;
        SerialPortManager serialPort = new SerialPortManager();
        try
        {
            serialPort.Open(portName, 921600);
            byte[] command = Encoding.UTF8.GetBytes("###0");
            serialPort.Write(command, 0, command.Length);

            string[] lines = new string[4];
            for (int i = 0; i < lines.Length; i++)
            {
                lines[i] = serialPort.ReadLine();
                ProgressData progress = new ProgressData { Progress = i + 1, TotalProgress = lines.Length, PatchData = "Version Checking" };
                model.Enqueue(() => model.ProgressData.Set(progress));
            }

            model.Enqueue(() =>
            {
                model.DeviceType.Set(JsonConvert.DeserializeObject<ModelManager.DEVICE_TYPE>(lines[0]));
                model.DeviceVersionInfoDB.Set(JsonConvert.DeserializeObject<VersionInfo>(lines[3]));
                model.DeviceVersionInfoImage.Set(JsonConvert.DeserializeObject<VersionInfo>(lines[2]));
                model.DeviceVersionInfoFirmware.Set(JsonConvert.DeserializeObject<VersionInfo>(lines[1]));
            });
        }
        catch (Exception ex)
        {
            Debug.LogError("Version check error: " + ex.Message);
        }
        finally
        {
            serialPort.Close();
        }
    }
}
