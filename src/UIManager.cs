/*
 * Drives the device update screen. It subscribes to ModelManager values (device type, device
 * firmware version, local version list, network state and progress), shows version comparisons,
 * and switches which buttons are visible. UpdateUI runs only after the local version list, the
 * device firmware version and the network state have each been reported. InitUsb scans serial
 * ports on a pool thread, then passes a callback through ModelManager.Enqueue that starts a
 * once-a-second check that the port is still present; if the port disappears, the screen resets
 * and the scan runs again. CoUpdate sends the required parts over YModem on a pool thread and
 * reports the outcome through ProgressData, which OnProgressUpdate renders.
 */
using Newtonsoft.Json;
using System.Collections;
using System.Collections.Generic;
using System.IO.Ports;
using System.IO;
using System.Text;
using System.Threading.Tasks;
using System.Threading;
using TMPro;
using UnityEngine;
using UnityEngine.UI;
using System;
using System.Linq;

public class UIManager : Singleton<UIManager>
{
    /* Version Management */
    public Image targetImage1;
    public Image targetImage2;
    public Image targetImage3;
    [SerializeField] private TextMeshProUGUI FirmwareVerText;
    [SerializeField] private TextMeshProUGUI IMGVerText;
    [SerializeField] private TextMeshProUGUI CourseVerText;
    [SerializeField] private GameObject UpdateButton;
    [SerializeField] private GameObject ReUpdateButton;
    [SerializeField] private GameObject DisUpdateButton;
    [SerializeField] private GameObject StopButton;
    [SerializeField] private GameObject FinishButton;
    [SerializeField] private GameObject FinishCenterButton;
    [SerializeField] private Image ProgressBar;
    [SerializeField] private TextMeshProUGUI InfoText;
    private bool IsLocalVersionUpdate = false;
    /// <summary>
    /// Init and InitUI clear only IsDeviceVersionUpdate among the readiness flags. After a
    /// reconnect, UpdateUI therefore waits only for the device's firmware version to be reported
    /// again.
    /// </summary>
    private bool IsDeviceVersionUpdate = false;
    private bool IsLocalVersionInfoDBUpdate = false;
    private bool IsDeviceVersionInfoDBUpdate = false;
    private bool IsNetworkUpdate = false;
    /// <summary>
    /// UpdateUI sets these three flags to true for each part the device has older than the local
    /// copy. Nothing in this class sets them back to false.
    /// </summary>
    private bool IsFWUpdateRequired = false;
    private bool IsIMGUpdateRequired = false;
    private bool IsDBUpdateRequired = false;
    /// <summary>
    /// Set by CoUpdate after a successful transfer and cleared by UpdateUI, so only the next
    /// comparison counts as the recheck of that update.
    /// </summary>
    private bool IsRunUpdate = false;
    private Coroutine CoCheckUSBLoop = null;
    /// <summary>
    /// InitUsb creates a new source on each call and passes its token to the port scan.
    /// OnApplicationQuit cancels only the most recent source.
    /// </summary>
    private CancellationTokenSource cts;
    [SerializeField] private GameObject Top;
    private void Awake()
    {
        // Keeps frames running while the window is unfocused, so coroutines such as the port check
        // and CoUpdate's wait keep going during a transfer.
        Application.runInBackground = true;
        gameObject.AddComponent<VersionDownloader>();
        Top.SetActive(true);
        gameObject.AddComponent<WindowSerialPortManager>();
    }

    private void OnEnable()
    {
        // OnDisable removes these same five method groups, so disabling the object stops every
        // callback.
        Singleton<ModelManager>.Instance.DeviceType.UpdateAction += UpdateDeviceType;
        Singleton<ModelManager>.Instance.DeviceVersionInfoFirmware.UpdateAction += OnDeviceVersionUpdate;
        Singleton<ModelManager>.Instance.LocalVersion.UpdateAction += OnLocalVersionUpdate;
        Singleton<ModelManager>.Instance.IsNetwork.UpdateAction += OnNetworkUpdate;
        Singleton<ModelManager>.Instance.ProgressData.UpdateAction += OnProgressUpdate;
    }
    private void OnDisable()
    {
        Singleton<ModelManager>.Instance.DeviceType.UpdateAction -= UpdateDeviceType;
        Singleton<ModelManager>.Instance.DeviceVersionInfoFirmware.UpdateAction -= OnDeviceVersionUpdate;
        Singleton<ModelManager>.Instance.LocalVersion.UpdateAction -= OnLocalVersionUpdate;
        Singleton<ModelManager>.Instance.IsNetwork.UpdateAction -= OnNetworkUpdate;
        Singleton<ModelManager>.Instance.ProgressData.UpdateAction -= OnProgressUpdate;
    }

    /// <summary>
    /// Decodes an image file into a new texture and shows the same sprite on all three target
    /// images. An empty file is logged and skipped, and any exception is caught and logged.
    /// </summary>
    private void LoadAndApply(string path)
    {
        try
        {
            // 바이트 읽어서 PNG 로드 → Sprite 생성
            byte[] fileBytes = File.ReadAllBytes(path);
            if (fileBytes == null || fileBytes.Length == 0)
            {
                Debug.LogError("Failed to load image from path: " + path);
                return;
            }

            // The 2x2 size is only a starting size; LoadImage resizes the texture to the decoded
            // image.
            Texture2D tex = new Texture2D(2, 2);
            tex.LoadImage(fileBytes);
            Sprite sprite = Sprite.Create(tex, new Rect(0, 0, tex.width, tex.height), new Vector2(0.5f, 0.5f));

            // targetImage에 그대로 표시됨
            targetImage1.sprite = sprite;
            targetImage1.SetNativeSize(); // optional: 원본 크기로 맞추기
            targetImage2.sprite = sprite;
            targetImage2.SetNativeSize(); // optional: 원본 크기로 맞추기
            targetImage3.sprite = sprite;
            targetImage3.SetNativeSize(); // optional: 원본 크기로 맞추기
        }
        catch (Exception ex)
        {
            Debug.LogError("LoadAndApply error: " + ex.Message);
        }
    }
    private void UpdateDeviceTypeName(string name)
    {
        // Looks up the icon entry for this device name in the local version list. For example, the
        // name common leads to patch4/icon_common/ followed by that entry's file_name.
        VersionInfo versionInfo = Singleton<ModelManager>.Instance.LocalVersion.Get().files.Find(x => x.type == "icon" && x.name == name);
        string logoPath = FileUtil.GetPath("patch4/icon_" + name + "/" + versionInfo.file_name);
        LoadAndApply(logoPath);
    }
    void UpdateDeviceType(ModelManager.DEVICE_TYPE deviceType)
    {
        Debug.Log("DeviceType UpdateAction: " + deviceType.name);
        UpdateDeviceTypeName(deviceType.name);
    }

    /// <summary>
    /// Applies the same resets as InitUI, then checks internet reachability. Only the unreachable
    /// case sets IsNetwork here; a reachable network is only logged.
    /// </summary>
    void Init()
    {
        SerialPortManager.defaultPortName = "";
        FirmwareVerText.text = "Firmware Ver -";
        IMGVerText.text = "IMG Ver -";
        CourseVerText.text = "Course Ver -";
        IsDeviceVersionUpdate = false;
        UpdateButton.SetActive(false);
        ReUpdateButton.SetActive(false);
        Debug.Log("DisUpdateButton3 true");
        DisUpdateButton.SetActive(true);
        StopButton.SetActive(false);
        FinishButton.SetActive(false);
        FinishCenterButton.SetActive(false);

        //네트워크 체크
        if (Application.internetReachability == NetworkReachability.NotReachable)
        {
            Debug.Log("인터넷 연결 안됨");
            Singleton<ModelManager>.Instance.IsNetwork.Set(false);
        }
        else if (Application.internetReachability == NetworkReachability.ReachableViaCarrierDataNetwork || Application.internetReachability == NetworkReachability.ReachableViaLocalAreaNetwork)
        {
            Debug.Log("인터넷 연결됨");
        }

    }

    /// <summary>
    /// The port scan runs on a pool thread. The follow-up calls StopCoroutine and StartCoroutine,
    /// which Unity expects on the main thread, so it goes through ModelManager.Enqueue instead of
    /// running on the worker.
    /// </summary>
    public void InitUsb()
    {
        cts = new CancellationTokenSource();
        // 오래 걸리는 작업 (예: 무거운 계산)
        _ = Task.Run(() =>
        {
            List<string> availablePorts = SerialPortManager.GetAvailablePorts(cts.Token);
            if (availablePorts.Count > 0)
            {
                // Only the first listed port is used. When none is found, the name keeps its
                // previous value, which is empty after Init or InitUI, and CoCheckUSBLoopFunc then
                // exits without looping.
                SerialPortManager.defaultPortName = availablePorts[0];
            }
            Singleton<ModelManager>.Instance.Enqueue(() =>
            {
                // Stops the CoTimer that InitUsb started while the scan was running, then starts
                // monitoring the chosen port.
                StopCoroutine(coroutine);
                CoCheckUSBLoop = StartCoroutine(CoCheckUSBLoopFunc());
            });
        });
        // CoTimer never ends on its own, so this handle is the only way the scan callback can stop
        // it.
        coroutine = StartCoroutine(CoTimer());
    }
    void InitUI()
    {
        SerialPortManager.defaultPortName = "";
        FirmwareVerText.text = "Firmware Ver -";
        IMGVerText.text = "IMG Ver -";
        CourseVerText.text = "Course Ver -";
        IsDeviceVersionUpdate = false;
        UpdateButton.SetActive(false);
        ReUpdateButton.SetActive(false);
        Debug.Log("DisUpdateButton2 true");
        DisUpdateButton.SetActive(true);
        StopButton.SetActive(false);
        FinishButton.SetActive(false);
        FinishCenterButton.SetActive(false);
    }
    void InitAll()
    {
        InitUI();
        InitUsb();
    }
    /// <summary>
    /// Once a second, checks that the chosen port is still listed by SerialPort.GetPortNames. An
    /// empty port name ends the loop.
    /// </summary>
    IEnumerator CoCheckUSBLoopFunc()
    {
        while (SerialPortManager.defaultPortName != "")
        {
            bool IsExist = false;
            foreach (var portName in SerialPort.GetPortNames())
            {
                if (SerialPortManager.defaultPortName == portName)
                {
                    IsExist = true;
                }
            }

            if (!IsExist)
            {
                Debug.Log("USB Port not found, retrying...");
                // InitAll starts a new scan, and that scan starts a new copy of this loop. The
                // yield break below therefore keeps two loops from running at once. The cable
                // prompt is set after InitAll so it replaces nothing InitAll needs.
                InitAll();
                InfoText.text = "<b>Connect your device with a USB-C Cable</b>";
                yield break;
            }
            yield return new WaitForSeconds(1f);
        }
        Debug.Log("CoCheckUSBLoopFunc end");
    }
    void Start()
    {
        Init();
        InfoText.text = "Version Checking...";
    }
    Coroutine coroutine;
    /// <summary>
    /// Counts frame time in rounds of 300 seconds and starts over, doing nothing else until
    /// InitUsb's scan callback stops it.
    /// </summary>
    IEnumerator CoTimer()
    {
        while (true)
        {
            float timer = 0;
            while(timer < 300f)
            {
                timer += Time.deltaTime;
                yield return null;
            }
        }
    }

    
    protected override void OnApplicationQuit()
    {
        // 스레드 종료 요청
        Debug.Log("OnApplicationQuit");
        // cts is still null if InitUsb never ran, which is why the null-conditional call is used.
        cts?.Cancel();
    }

    /// <summary>
    /// PatchData Stop, Error, empty and Version Checking are fixed states that return early. Any
    /// other value is the name of a part in progress and falls through to the bar update. The early
    /// returns matter because CoUpdate sets TotalProgress to 0 only with Stop, Error or empty, so
    /// the divisions below never see zero from that source.
    /// </summary>
    void OnProgressUpdate(ProgressData progress)
    {
        if (progress.PatchData == "Stop") {
            Debug.Log("DisUpdateButton1 false");
            UpdateButton.SetActive(false);
            ReUpdateButton.SetActive(false);
            DisUpdateButton.SetActive(false);
            StopButton.SetActive(false);
            FinishButton.SetActive(false);
            FinishCenterButton.SetActive(true);
            ProgressBar.fillAmount = 0;
            InfoText.text = "Update Error / Try Again" ;
            return;
        }
        else if(progress.PatchData == "Error")
        {
            UpdateButton.SetActive(false);
            ReUpdateButton.SetActive(false);
            Debug.Log("DisUpdateButton2 false");
            DisUpdateButton.SetActive(false);
            StopButton.SetActive(false);
            FinishButton.SetActive(false);
            FinishCenterButton.SetActive(true);
            ProgressBar.fillAmount = 0;
            InfoText.text = "Update Error / Try Again";
            return;
        }
        else if(progress.PatchData == "")
        {
            UpdateButton.SetActive(false);
            ReUpdateButton.SetActive(true);
            Debug.Log("DisUpdateButton3 false");
            DisUpdateButton.SetActive(false);
            StopButton.SetActive(false);
            FinishButton.SetActive(true);
            FinishCenterButton.SetActive(false);
            ProgressBar.fillAmount = 1;
            InfoText.text = "<b>Update completed. You may now safely unplug your device</b>";
            return;
        }
        else if ( progress.PatchData == "Version Checking")
        {
            UpdateButton.SetActive(false);
            ReUpdateButton.SetActive(false);
            Debug.Log("DisUpdateButton4 false");
            DisUpdateButton.SetActive(false);
            StopButton.SetActive(false);
            FinishButton.SetActive(false);
            FinishCenterButton.SetActive(false);
            // The 100L factor makes the multiplication long before integer division truncates. For
            // example, 7 of 12 shows 700 / 12 = 58%.
            InfoText.text = $"<b>CHECKING VERSION NUMBER</b> <color=#FFC000>({100L * progress.Progress / progress.TotalProgress}%)</color>";
            ProgressBar.fillAmount = 0;
            return;
        }
        else if (progress.PatchData == "Course DB" || progress.PatchData == "IMG")
        {
            // Multiplying by 1000 before dividing keeps one decimal place. With integer counts, 7
            // of 12 gives 7000 / 12 = 583, which divided by 10f is 58.3 and is shown as 58.3%.
            float number = 1000L * progress.Progress / progress.TotalProgress / 10f;
            InfoText.text = progress.PatchData + " Updating " + $"<color=#FFC000>({number:F1}%)</color>" + $"\n<color=red>(Caution) Do not remove USB cord until update has finished.</color>";
        }
        else
        {
            InfoText.text = $"{progress.PatchData} Updating <color=#FFC000>({100L * progress.Progress / progress.TotalProgress}%)</color>" + $"\n<color=red>(Caution) Do not remove USB cord until update has finished.</color>";
        }        
        // Reached only for part names. The bar uses float division, so 7 of 12 fills 0.583 of the
        // bar.
        ProgressBar.fillAmount = 1.0f * progress.Progress / progress.TotalProgress;
    }
    /// <summary>
    /// Each of the three readiness callbacks sets its own flag and calls UpdateUI only once all
    /// three are set. The first redraw comes from whichever report arrives last, and every later
    /// report redraws again.
    /// </summary>
    void OnLocalVersionUpdate(Root LocalVersion)
    {
        Debug.Log("OnLocalVersionUpdate");
        IsLocalVersionUpdate = true;
        if (IsLocalVersionUpdate && IsDeviceVersionUpdate && IsNetworkUpdate)
        {
            UpdateUI();
        }
    }
    void OnDeviceVersionUpdate(VersionInfo DeviceVersion)
    {
        Debug.Log("OnDeviceVersionUpdate");
        IsDeviceVersionUpdate = true;
        if (IsLocalVersionUpdate && IsDeviceVersionUpdate && IsNetworkUpdate)
        {
            UpdateUI();
        }
    }
    /// <summary>
    /// Compares the device and local versions of the firmware, image and course DB using
    /// VersionInfo.GetVersion. A part needs an update only when the device value is strictly lower;
    /// an equal or newer device value is shown as the latest version. The buttons then depend on
    /// whether any part is older and whether an update has just run.
    /// </summary>
    void UpdateUI()
    {   
        Root LocalVersion = Singleton<ModelManager>.Instance.LocalVersion.Get();
        VersionInfo LocalVersionInfoDB = Singleton<ModelManager>.Instance.LocalVersionInfoDB.Get();
        
        VersionInfo DeviceVersionInfoDB = Singleton<ModelManager>.Instance.DeviceVersionInfoDB.Get();
        VersionInfo DeviceVersionInfoFirmware = Singleton<ModelManager>.Instance.DeviceVersionInfoFirmware.Get();
        VersionInfo DeviceVersionInfoImage = Singleton<ModelManager>.Instance.DeviceVersionInfoImage.Get();

        bool IsUpdateRequired = false;

        if (VersionInfo.GetVersion(DeviceVersionInfoFirmware.current_version) < VersionInfo.GetVersion(LocalVersion.firmwareDevice.current_version))
        {
            IsUpdateRequired = true;
            IsFWUpdateRequired = true;
            FirmwareVerText.text = "Firmware Ver <color=red>" + DeviceVersionInfoFirmware.current_version + "</color> / " + "Update required" + " (" + "<color=#00B050>" + LocalVersion.firmwareDevice.current_version + "</color>" + ") ";
        }
        else
        {
            FirmwareVerText.text = "Firmware Ver " + DeviceVersionInfoFirmware.current_version + " / " + "latest version" + " (" + LocalVersion.firmwareDevice.current_version + ")";
        }
        if (VersionInfo.GetVersion(DeviceVersionInfoImage.current_version) < VersionInfo.GetVersion(LocalVersion.imageDevice.current_version))
        {
            IsUpdateRequired = true;
            IsIMGUpdateRequired = true;
            IMGVerText.text = "IMG Ver <color=red>" + DeviceVersionInfoImage.current_version + "</color> / " + "Update required" + " (" + "<color=#00B050>" + LocalVersion.imageDevice.current_version + "</color>" + ") ";
        }
        else
        {
            IMGVerText.text = "IMG Ver " + DeviceVersionInfoImage.current_version + " / " + "latest version" + " (" + LocalVersion.imageDevice.current_version + ")";
        }
        if (VersionInfo.GetVersion(DeviceVersionInfoDB.current_version) < VersionInfo.GetVersion(LocalVersionInfoDB.current_version))
        {
            IsUpdateRequired = true;
            IsDBUpdateRequired = true;
            CourseVerText.text = "Course DB <color=red>" + DeviceVersionInfoDB.current_version + "</color> / " + "Update required" + " (" + "<color=#00B050>" + LocalVersionInfoDB.current_version + "</color>" + ") ";
        }
        else
        {
            CourseVerText.text = "Course DB " + DeviceVersionInfoDB.current_version + " / " + "latest version" + " (" + LocalVersionInfoDB.current_version + ")";
        }
        if (IsUpdateRequired)
        {
            UpdateButton.SetActive(true);
            ReUpdateButton.SetActive(false);
            Debug.Log("DisUpdateButton5 false");
            DisUpdateButton.SetActive(false);
            StopButton.SetActive(false);
            FinishButton.SetActive(false);
            FinishCenterButton.SetActive(false);
            // Parts still older right after a finished update mean the recheck found the device
            // unchanged, so an error is shown instead of the normal prompt.
            if (IsRunUpdate)
            {
                InfoText.text = "Update Error / Try Again";
            }
            else
            {
                InfoText.text = "Update required";
            }
        }
        else
        {
            if (IsRunUpdate)
            {
                UpdateButton.SetActive(false);
                ReUpdateButton.SetActive(true);
                Debug.Log("DisUpdateButton6 false");
                DisUpdateButton.SetActive(false);
                StopButton.SetActive(false);
                FinishButton.SetActive(true);
                FinishCenterButton.SetActive(false);
                InfoText.text = $"<b>Update completed. You may now safely unplug your device</b>";
            }
            else
            {
                UpdateButton.SetActive(false);
                ReUpdateButton.SetActive(true);
                Debug.Log("DisUpdateButton1 true");
                DisUpdateButton.SetActive(false);
                StopButton.SetActive(false);
                FinishButton.SetActive(true);
                FinishCenterButton.SetActive(false);
                InfoText.text = "Your device is on the latest version.";
            }
        }
        // Only the first check after an update is its recheck; a device plugged in later is checked afresh.
        IsRunUpdate = false;
        // Runs last so that, without a network, this message replaces whatever status text the
        // branches above chose.
        if (!Singleton<ModelManager>.Instance.IsNetwork.Get())
        {
            InfoText.text = "<color=red>Error : Check your network</color>";
        }
    }
    /// <summary>
    /// A network report of either value counts as ready, so UpdateUI can also run while offline.
    /// </summary>
    void OnNetworkUpdate(bool IsNetwork)
    {
        Debug.Log("OnLocalVersionUpdate");
        IsNetworkUpdate = true;
        if (IsLocalVersionUpdate && IsDeviceVersionUpdate && IsNetworkUpdate)
        {
            UpdateUI();
        }
        // The network warning replaces any text UpdateUI just set; the cable prompt shows only before a device is read.
        if (!IsNetwork)
        {
            InfoText.text = "<color=#FFC000>Network not found / Please connect to the network and use it.</color>";
            return;
        }
        if (!IsDeviceVersionUpdate)
        {
            InfoText.text = "<b>Connect your device with a USB-C Cable</b>";
        }
    }

    /// <summary>
    /// Escape quits the application, the same as OnClickQuit; in the editor, Application.Quit has
    /// no effect.
    /// </summary>
    private void Update()
    {
        if (Input.GetKeyDown(KeyCode.Escape))
        {
            Application.Quit();
        }
    }

    public void OnClickQuit()
    {
        Application.Quit();
    }

    /// <summary>
    /// Sets the static YModemSender.IsStop flag. CoUpdate's task checks it between parts, after
    /// which CoUpdate reports Stop and clears the flag.
    /// </summary>
    public void OnClickStop()
    {
        UpdateButton.SetActive(false);
        ReUpdateButton.SetActive(false);
        Debug.Log("DisUpdateButton7 false");
        DisUpdateButton.SetActive(false);
        StopButton.SetActive(false);
        FinishButton.SetActive(false);
        FinishCenterButton.SetActive(true);

        YModemSender.IsStop = true;
        ProgressBar.fillAmount = 0;
    }

    /// <summary>
    /// Port monitoring is stopped first so that a port disappearing during the transfer cannot call
    /// InitAll and reset the screen mid-update. Only the parts that UpdateUI marked are then sent.
    /// </summary>
    public void OnClickUpdate()
    {
        UpdateButton.SetActive(false);
        ReUpdateButton.SetActive(false);
        Debug.Log("DisUpdateButton8 false");
        DisUpdateButton.SetActive(false);
        StopButton.SetActive(true);
        FinishButton.SetActive(false);
        FinishCenterButton.SetActive(false);

        if (CoCheckUSBLoop != null)
        {
            StopCoroutine(CoCheckUSBLoop);
            CoCheckUSBLoop = null;
        }

        StartCoroutine(CoUpdate(IsFWUpdateRequired, IsIMGUpdateRequired, IsDBUpdateRequired));
    }

    /// <summary>
    /// Sends all three parts regardless of what the version comparison found.
    /// </summary>
    public void OnClickReUpdate()
    {
        UpdateButton.SetActive(false);
        ReUpdateButton.SetActive(false);
        Debug.Log("DisUpdateButton8 false");
        DisUpdateButton.SetActive(false);
        StopButton.SetActive(true);
        FinishButton.SetActive(false);
        FinishCenterButton.SetActive(false);

        if (CoCheckUSBLoop != null)
        {
            StopCoroutine(CoCheckUSBLoop);
            CoCheckUSBLoop = null;
        }

        StartCoroutine(CoUpdate(true, true, true));
    }

    /// <summary>
    /// Runs the blocking serial transfers on a pool thread, and WaitUntil checks for completion
    /// each frame so the UI keeps updating. Each part opens the port at 921600 baud, sends a
    /// command string, sends the file with YModem and closes the port. A failed send closes the
    /// port and returns false, which skips the remaining parts. The parameters hide the fields with
    /// the same names.
    /// </summary>
    IEnumerator CoUpdate(bool IsFWUpdateRequired, bool IsIMGUpdateRequired, bool IsDBUpdateRequired)
    {

        var task = Task.Run(() =>
        {
            if (IsDBUpdateRequired)
            {
                Debug.Log("2");
                string CoursePath = FileUtil.GetPathFileType("patch4/db", "*.db");
                SerialPortManager serialPort = new SerialPortManager();
                serialPort.Open(SerialPortManager.defaultPortName, 921600);
                // Task.Delay(...).Wait() blocks only this pool thread, not Unity's main thread.
                Task.Delay(1000).Wait();

                // The command string selects the part: ###3 before the course DB, ###2 before the
                // image and ###1 before the firmware.
                byte[] update_command = Encoding.UTF8.GetBytes("###3");
                serialPort.Write(update_command, 0, update_command.Length);

                Task.Delay(1000).Wait();
                var sender = new YModemSender(serialPort, "Course DB");
                if (!sender.Send(CoursePath))
                {
                    Debug.Log("error");
                    serialPort.Close();
                    return false;
                }
                serialPort.Close();
            }
            
            if(YModemSender.IsStop)
            {
                return false;
            }

            if (IsIMGUpdateRequired)
            {
                Debug.Log("5");
                ModelManager.DEVICE_TYPE DeviceType = Singleton<ModelManager>.Instance.DeviceType.Get();
                // The image and firmware folders follow the device type name; for example, common
                // gives patch4/image_common searched for *.img files.
                string IMGPath = FileUtil.GetPathFileType("patch4/image_" + DeviceType.name, "*.img");
                SerialPortManager serialPort = new SerialPortManager();
                serialPort.Open(SerialPortManager.defaultPortName, 921600);
                Task.Delay(1000).Wait();

                byte[] update_command = Encoding.UTF8.GetBytes("###2");
                serialPort.Write(update_command, 0, update_command.Length);

                Task.Delay(1000).Wait();

                var sender = new YModemSender(serialPort, "IMG");
                if (!sender.Send(IMGPath))
                {
                    Debug.Log("error");
                    serialPort.Close();
                    return false;
                }
                serialPort.Close();
            }

            if (YModemSender.IsStop)
            {
                return false;
            }

            if (IsFWUpdateRequired)
            {
                Debug.Log("6");
                ModelManager.DEVICE_TYPE DeviceType = Singleton<ModelManager>.Instance.DeviceType.Get();
                string FirmwarePath = FileUtil.GetPathFileType("patch4/firmware_" + DeviceType.name, "*.fw");
                SerialPortManager serialPort = new SerialPortManager();
                serialPort.Open(SerialPortManager.defaultPortName, 921600);
                

                byte[] update_command = Encoding.UTF8.GetBytes("###1");
                Task.Delay(1000).Wait();

                serialPort.Write(update_command, 0, update_command.Length);

                Task.Delay(1000).Wait();
                var sender = new YModemSender(serialPort, "Firmware");
                if (!sender.Send(FirmwarePath))
                {
                    Debug.Log("error");
                    serialPort.Close();
                    return false;
                }
                serialPort.Close();
            }

            if (YModemSender.IsStop)
            {
                return false;
            }

            Task.Delay(5000).Wait();
            return true;
        });
        // 작업 완료될 때까지 대기
        yield return new WaitUntil(() => task.IsCompleted);

        // 에러 체크
        // A stopped update also returns false; it goes to the Stop branch below, which resets IsStop.
        if (task.IsFaulted || (!task.Result && !YModemSender.IsStop))
        {
            // Reading Result on a faulted task throws AggregateException, which is why the outer
            // test checks IsFaulted first and this line guards Result.
            if (!task.IsFaulted)
            {
                Debug.LogError(task.Result);
            }
            Debug.LogError(task.Exception);
            Singleton<ModelManager>.Instance.ProgressData.Set(new ProgressData { Progress = 0, TotalProgress = 0, PatchData = "Error" });
        }
        else
        {
            // 완료 로그
            Debug.Log($"Task 결과: {task.Result}");
            if(YModemSender.IsStop)
            {
                Singleton<ModelManager>.Instance.ProgressData.Set(new ProgressData { Progress = 0, TotalProgress = 0, PatchData = "Stop" });
                YModemSender.IsStop = false;
            }
            else
            {
                // Empty PatchData is the completed state in OnProgressUpdate.
                Singleton<ModelManager>.Instance.ProgressData.Set(new ProgressData { Progress = 0, TotalProgress = 0, PatchData = "" });
                // IsRunUpdate is set before InitAll so that the next UpdateUI after the rescan is
                // treated as the recheck. InitAll clears IsDeviceVersionUpdate, so that recheck
                // waits for a freshly read device version.
                IsRunUpdate = true;
                InitAll();
            }
        }
    }


}
