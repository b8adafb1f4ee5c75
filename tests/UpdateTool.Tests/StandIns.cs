using System;
using System.Diagnostics;
using System.IO;
using System.Linq;
using System.Net;
using System.Net.Sockets;
using System.Threading;
using UnityEngine;
using Xunit;

[assembly: CollectionBehavior(DisableTestParallelization = true)]

/// <summary>
/// Starts the server and device stand-ins for a test, and runs the player's scene with them; Dispose
/// quits the scene and stops the stand-ins.
/// </summary>
public sealed class StandIns : IDisposable
{
    public static readonly string Root = FindRoot(AppContext.BaseDirectory);
    public readonly string Folder = Directory.CreateTempSubdirectory("update-tool-").FullName;
    public Process Device;
    Process server;

    static string FindRoot(string folder) => File.Exists(Path.Combine(folder, "UpdateTool.sln")) ? folder : FindRoot(Path.GetDirectoryName(folder));

    public static int FreePort()
    {
        var listener = new TcpListener(IPAddress.Loopback, 0);
        listener.Start();
        int port = ((IPEndPoint)listener.LocalEndpoint).Port;
        listener.Stop();
        return port;
    }

    static Process Python(params string[] arguments)
    {
        var info = new ProcessStartInfo("python3") { WorkingDirectory = Root, RedirectStandardOutput = true };
        foreach (string argument in arguments) info.ArgumentList.Add(argument);
        return Process.Start(info);
    }

    /// <summary>Serves stubs/server on a free loopback port and points the tool at it.</summary>
    public void Serve()
    {
        int port = FreePort();
        server = Python("-m", "http.server", port.ToString(), "--bind", "127.0.0.1", "--directory", "stubs/server");
        SetServer($"http://127.0.0.1:{port}/info/");
        for (int tries = 0; tries < 50; tries++)
        {
            try { new TcpClient("127.0.0.1", port).Dispose(); return; }
            catch (SocketException) { Thread.Sleep(100); }
        }
    }

    public static void SetServer(string url)
    {
        Environment.SetEnvironmentVariable("FW_INFO_URL", url + "fw_info.json");
        Environment.SetEnvironmentVariable("DB_INFO_URL", url + "db_info.json");
    }

    /// <summary>Links a device stand-in at the path, with files received into Folder/out.</summary>
    public void Plug(string link, params string[] options)
    {
        Directory.CreateDirectory(Path.Combine(Folder, "out"));
        Device = Python(["stubs/device.py", link, "--out", Path.Combine(Folder, "out"), .. options]);
        Device.StandardOutput.ReadLine();
    }

    /// <summary>Links a device stand-in under Folder, out of the port list's sight.</summary>
    public string PlugInFolder(params string[] options)
    {
        Plug(Path.Combine(Folder, "tty"), options);
        return Path.Combine(Folder, "tty");
    }

    /// <summary>Stops the device stand-in as a person pulls the cable: it removes its link.</summary>
    public void Unplug()
    {
        Process.Start("kill", Device.Id.ToString()).WaitForExit();
        Device.WaitForExit();
    }

    public void StartScene()
    {
        Application.persistentDataPath = Folder;
        Player.Build();
    }

    /// <summary>Runs frames until the condition holds.</summary>
    public static void RunUntil(Func<bool> condition, int seconds = 20)
    {
        for (var end = DateTime.UtcNow.AddSeconds(seconds); !condition(); Thread.Sleep(16))
        {
            if (DateTime.UtcNow > end) Assert.Fail("timed out; the screen:\n" + Player.Screen());
            PlayerLoop.RunFrame();
        }
    }

    public static void RunUntilScreen(params string[] lines) => RunUntil(() => Array.TrueForAll(lines, Player.Screen().Split('\n').Contains), 30);

    public void Dispose()
    {
        Application.Quit();
        YModemSender.IsStop = false;
        if (Device != null && !Device.HasExited) Unplug();
        server?.Kill();
        server?.WaitForExit();
    }
}
