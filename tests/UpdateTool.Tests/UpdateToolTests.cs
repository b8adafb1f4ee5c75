using Newtonsoft.Json;
using System;
using System.Diagnostics;
using System.IO;
using System.Linq;
using System.Security.Cryptography;
using System.Text;
using UnityEngine;
using Xunit;

public class RuleTests
{
    [Fact]
    public void Crc16IsXmodemCrc()
    {
        byte[] data = Encoding.ASCII.GetBytes("123456789");
        // 0x31C3 is the standard CRC-16/XMODEM check value (polynomial 0x1021, initial value 0)
        // for the ASCII digits 1 to 9.
        Assert.Equal(0x31C3, CRC16.Compute(data, 0, data.Length));
    }

    [Fact]
    public void GetVersionComparesPartByPart()
    {
        // Ordinal string order would put "1.10.0" below "1.9.0", because '1' sorts before '9';
        // Version compares 10 against 9 as numbers.
        Assert.True(VersionInfo.GetVersion("1.10.0") > VersionInfo.GetVersion("1.9.0"));
    }
}

public class ServerTests
{
    [Fact]
    public void DownloadStoresEveryFileAndSetsTheLocalVersions()
    {
        using var standIns = new StandIns();
        standIns.Serve();
        standIns.StartScene();
        StandIns.RunUntilScreen("Info: <b>Connect your device with a USB-C Cable</b>");

        ModelManager model = Singleton<ModelManager>.Instance;
        Assert.True(model.IsNetwork.Get());
        // These values are the ones the stub server's fw_info.json and db_info.json are expected
        // to hold.
        Assert.Equal("1.1.0", model.LocalVersion.Get().firmwareDevice.current_version);
        Assert.Equal("course_1.1.0.db", model.LocalVersionInfoDB.Get().file_name);
        foreach (VersionInfo file in model.LocalVersion.Get().files)
        {
            // Rebuilds the path the way VersionDownloader does, type_name/file_name. patch4 is
            // hard-coded here, so it must match the folder that Download builds from
            // Config.PATCH_VERSION.
            string path = file.type + "_" + file.name + "/" + file.file_name;
            Assert.Equal(File.ReadAllBytes(Path.Combine(StandIns.Root, "stubs/server/info", path)), File.ReadAllBytes(FileUtil.GetPath("patch4/" + path)));
        }
        // Folder is a new temp directory for each StandIns, so patch4/db holds only the one
        // downloaded .db and GetPathFileType's first match is that file.
        Assert.Equal(File.ReadAllBytes(Path.Combine(StandIns.Root, "stubs/server/info/db/course_1.1.0.db")), File.ReadAllBytes(FileUtil.GetPathFileType("patch4/db", "*.db")));
    }

    [Fact]
    public void UnreachableServerMeansNoNetwork()
    {
        using var standIns = new StandIns();
        // FreePort stops its listener before returning, so nothing listens on this port and the
        // download fails. That takes VersionDownloader's catch path, which queues IsNetwork false.
        StandIns.SetServer($"http://127.0.0.1:{StandIns.FreePort()}/info/");
        standIns.StartScene();
        StandIns.RunUntilScreen("Info: <color=#FFC000>Network not found / Please connect to the network and use it.</color>");
        Assert.False(Singleton<ModelManager>.Instance.IsNetwork.Get());
    }
}

public class DeviceTests
{
    [Fact]
    public void VersionCheckReadsTheDeviceAnswer()
    {
        using var standIns = new StandIns();
        string link = standIns.PlugInFolder("--type", "model-b", "--desc", "Model B", "--versions", "1.2.0", "1.3.0", "1.4.0");
        // There is no Player.Build here. The object is active, so AddComponent's OnEnable
        // subscribes to PortChanged, and setting defaultPortName below is what starts
        // CheckVersion.
        new GameObject("Port").AddComponent<WindowSerialPortManager>();
        ModelManager model = Singleton<ModelManager>.Instance;

        SerialPortManager.defaultPortName = link;
        // Firmware is the last value set in CheckVersion's queued action, so once it is non-null
        // the type, image and DB values are already set.
        StandIns.RunUntil(() => model.DeviceVersionInfoFirmware.Get() != null);

        Assert.Equal("model-b", model.DeviceType.Get().name);
        Assert.Equal("Model B", model.DeviceType.Get().desc);
        Assert.Equal("1.2.0", model.DeviceVersionInfoFirmware.Get().current_version);
        Assert.Equal("1.3.0", model.DeviceVersionInfoImage.Get().current_version);
        Assert.Equal("1.4.0", model.DeviceVersionInfoDB.Get().current_version);
        ProgressData progress = model.ProgressData.Get();
        // CheckVersion reads four lines, so the last progress report is 4 of 4.
        Assert.Equal((4, 4, "Version Checking"), (progress.Progress, progress.TotalProgress, progress.PatchData));
    }

    [Fact]
    public void ScreenShowsWhatIsBehindAndFollowsUnplugging()
    {
        using var standIns = new StandIns();
        standIns.Serve();
        standIns.Plug("/dev/ttyUSB0", "--versions", "1.1.0", "1.0.0", "1.1.0");
        standIns.StartScene();
        // The image version 1.0.0 is below the server's 1.1.0, so only the IMG line asks for an
        // update. RunUntilScreen matches whole lines, so the IMG line's trailing space must match
        // exactly.
        StandIns.RunUntilScreen("PRIVEDEX Tool For Model A (VER " + Application.version + ")", "Logo: 128x96 128x96 128x96",
            "Firmware Ver 1.1.0 / latest version (1.1.0)", "IMG Ver <color=red>1.0.0</color> / Update required (<color=#00B050>1.1.0</color>) ",
            "Buttons: UpdateButton", "Info: Update required");

        standIns.Unplug();
        StandIns.RunUntilScreen("Firmware Ver -", "Buttons: DisUpdateButton", "Info: <b>Connect your device with a USB-C Cable</b>");

        standIns.Plug("/dev/ttyUSB0", "--type", "common", "--versions", "1.1.0", "1.1.0", "1.2.0");
        // A DB version of 1.2.0, above the server's 1.1.0, still reads as latest.
        StandIns.RunUntilScreen("PRIVEDEX UPDATE TOOL (VER " + Application.version + ")", "Logo: 64x64 64x64 64x64",
            "Course DB 1.2.0 / latest version (1.1.0)", "Buttons: ReUpdateButton FinishButton", "Info: Your device is on the latest version.");
    }
}

public class TransferTests
{
    [Fact]
    public void SentFileArrivesWholeAndSetsThePartVersion()
    {
        using var standIns = new StandIns();
        string link = standIns.PlugInFolder();
        string file = Path.Combine(standIns.Folder, "course_1.2.0.db");
        // Random content means any dropped, repeated or reordered byte shows in the byte-for-byte
        // comparison below.
        File.WriteAllBytes(file, RandomNumberGenerator.GetBytes(2500));

        var serialPort = new SerialPortManager();
        serialPort.Open(link, 921600);
        serialPort.Write(Encoding.ASCII.GetBytes("###3"), 0, 4);
        Assert.True(new YModemSender(serialPort, "Course DB").Send(file));
        serialPort.Write(Encoding.ASCII.GetBytes("###0"), 0, 4);
        // Skips the type, firmware and image lines; the fourth line is the course DB, as in
        // CheckVersion's lines[3].
        for (int i = 0; i < 3; i++) serialPort.ReadLine();
        string db = serialPort.ReadLine();
        serialPort.Close();

        Assert.Equal(File.ReadAllBytes(file), File.ReadAllBytes(Path.Combine(standIns.Folder, "out", "course_1.2.0.db")));
        // The expected version is the number in the sent file's name, course_1.2.0.db.
        Assert.Equal("1.2.0", JsonConvert.DeserializeObject<VersionInfo>(db).current_version);
    }

    [Fact]
    public void SendFailsWhenTheReceiverNeverAnswers()
    {
        using var standIns = new StandIns();
        string link = standIns.PlugInFolder();
        string file = Path.Combine(standIns.Folder, "course_1.2.0.db");
        File.WriteAllBytes(file, new byte[10]);

        var serialPort = new SerialPortManager();
        serialPort.Open(link, 921600);
        // Unlike the test above, no "###3" is written before sending, and Send is expected to give
        // false.
        Assert.False(new YModemSender(serialPort, "Course DB").Send(file));
        serialPort.Close();
    }
}

public class UpdateTests
{
    /// <summary>
    /// Returns a StandIns that the caller must dispose, which each test below does with using.
    /// </summary>
    static StandIns Scene(string info, params string[] versions)
    {
        var standIns = new StandIns();
        standIns.Serve();
        standIns.Plug("/dev/ttyUSB0", ["--delay", "0.2", "--versions", .. versions]);
        standIns.StartScene();
        StandIns.RunUntilScreen("Info: " + info);
        return standIns;
    }

    [Fact]
    public void UpdateSendsOnlyThePartsBehind()
    {
        using var standIns = Scene("Update required", "1.1.0", "1.0.0", "1.1.0");
        Player.Type("UpdateButton");
        StandIns.RunUntilScreen("Info: IMG Updating <color=#FFC000>(100.0%)</color>");
        StandIns.RunUntilScreen("IMG Ver 1.1.0 / latest version (1.1.0)", "Buttons: ReUpdateButton FinishButton",
            "Info: <b>Update completed. You may now safely unplug your device</b>");
        // Only the image was behind, so only the image file reaches the device's out folder.
        Assert.Equal(new[] { "model-a_1.1.0.img" }, Directory.GetFiles(Path.Combine(standIns.Folder, "out")).Select(Path.GetFileName));

        standIns.Unplug();
        StandIns.RunUntilScreen("Firmware Ver -");
        // The firmware is now the part behind, which checks that the screen follows the new device
        // and not the one updated before.
        standIns.Plug("/dev/ttyUSB0", "--versions", "1.0.0", "1.1.0", "1.1.0");
        StandIns.RunUntilScreen("Firmware Ver <color=red>1.0.0</color> / Update required (<color=#00B050>1.1.0</color>) ", "Info: Update required");
    }

    [Fact]
    public void ReUpdateSendsAllParts()
    {
        using var standIns = Scene("Your device is on the latest version.", "1.1.0", "1.1.0", "1.1.0");
        Player.Type("ReUpdateButton");
        StandIns.RunUntilScreen("Buttons: StopButton");
        StandIns.RunUntilScreen("Buttons: ReUpdateButton FinishButton", "Info: <b>Update completed. You may now safely unplug your device</b>");
        // ReUpdate sends every part even though all three were current, so three files arrive.
        Assert.Equal(3, Directory.GetFiles(Path.Combine(standIns.Folder, "out")).Length);
    }

    [Theory]
    [InlineData("Course DB", "1.0.0", "1.0.0", "1.0.0")]
    [InlineData("IMG", "1.1.0", "1.0.0", "1.1.0")]
    public void StopEndsTheTransferWithAnError(string part, string firmware, string image, string db)
    {
        using var standIns = Scene("Update required", firmware, image, db);
        Player.Type("UpdateButton");
        StandIns.RunUntil(() => Player.Screen().Contains(part + " Updating"));
        Player.Type("StopButton");
        StandIns.RunUntilScreen("Buttons: FinishCenterButton", "Progress: 0%", "Info: Update Error / Try Again");
        // A stopped transfer leaves no file at the receiver.
        Assert.Empty(Directory.GetFiles(Path.Combine(standIns.Folder, "out")));
        Assert.Equal("Stop", Singleton<ModelManager>.Instance.ProgressData.Get().PatchData);
        // This is checked before Dispose, which clears IsStop itself, so the tool must have
        // cleared the flag on its own.
        Assert.False(YModemSender.IsStop);
        string port = new FileInfo("/dev/ttyUSB0").LinkTarget;
        // /proc/self/fd holds this process's open descriptors (Linux only). If none points at the
        // port's link target, the port was closed after the stop.
        Assert.DoesNotContain(port, Directory.GetFiles("/proc/self/fd").Select(fd => new FileInfo(fd).LinkTarget));
    }
}

public class StartTests
{
    [Fact]
    public void PlayerShowsTheDeviceAndEscapeQuits()
    {
        using var standIns = new StandIns();
        standIns.Serve();
        standIns.Plug("/dev/ttyUSB0", "--versions", "1.1.0", "1.1.0", "1.1.0");
        // Runs Player.dll as a separate process, so Main's frame loop, standard input and exit
        // code are the real ones.
        var info = new ProcessStartInfo("dotnet", Path.Combine(AppContext.BaseDirectory, "Player.dll"))
        {
            RedirectStandardInput = true, RedirectStandardOutput = true, RedirectStandardError = true,
        };
        // The stub's Application.persistentDataPath reads this variable, so the child writes its
        // downloads into the test's Folder.
        info.Environment["PERSISTENT_DATA_PATH"] = standIns.Folder;
        using Process player = Process.Start(info);
        // Standard error is drained at the same time, so a full pipe can't block the child; it
        // also collects the stub's Debug output.
        var errors = player.StandardError.ReadToEndAsync();

        string output = "";
        // Stops at the latest-version line, or at end of stream if the player exits first.
        for (string line; !output.Contains("Info: Your device is on the latest version.") && (line = player.StandardOutput.ReadLine()) != null;)
            output += line + "\n";
        player.StandardInput.WriteLine("Escape");

        Assert.True(player.WaitForExit(10000));
        // Main leaves its loop once Application.quitting sets running to false, and then returns
        // 0.
        Assert.Equal(0, player.ExitCode);
        // The stub's version is the entry assembly's version to three parts, so Player.dll is
        // expected to be version 1.0.0.
        Assert.StartsWith("PRIVEDEX UPDATE TOOL (VER 1.0.0)\n", output);
        Assert.Contains("Info: Version Checking...\n", output);
        Assert.Contains("Course DB 1.1.0 / latest version (1.1.0)\n", output);
        // The stub's Debug writes to standard error, so this checks that OnApplicationQuit was
        // logged during the exit.
        Assert.Contains("OnApplicationQuit", errors.Result);
    }
}
