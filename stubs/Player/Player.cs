// Stand-in for Unity's player and the scene, which this machine lacks: it builds the scene as the
// engine's scene loading does, runs frames about 60 a second, prints the screen whenever it changes,
// and takes button names and Escape from standard input.
using System;
using System.Collections.Concurrent;
using System.Collections.Generic;
using System.Linq;
using System.Reflection;
using System.Threading;
using TMPro;
using UnityEngine;
using UnityEngine.UI;

public static class Player
{
    static readonly Dictionary<string, object> scene = new Dictionary<string, object>();
    static readonly Dictionary<string, Action<UIManager>> clicks = new Dictionary<string, Action<UIManager>>
    {
        ["UpdateButton"] = ui => ui.OnClickUpdate(),
        ["ReUpdateButton"] = ui => ui.OnClickReUpdate(),
        ["StopButton"] = ui => ui.OnClickStop(),
        ["FinishButton"] = ui => ui.OnClickQuit(),
        ["FinishCenterButton"] = ui => ui.OnClickQuit(),
    };
    static UIManager manager;

    /// <summary>
    /// UIManager's public and [SerializeField] fields get new objects named after the field before
    /// Awake; VersionText gets its label, and Top the DragWindow.
    /// </summary>
    public static void Build()
    {
        var managerObject = new GameObject("UIManager");
        managerObject.SetActive(false);
        manager = managerObject.AddComponent<UIManager>();
        foreach (var field in typeof(UIManager).GetFields(BindingFlags.Instance | BindingFlags.Public | BindingFlags.NonPublic | BindingFlags.DeclaredOnly))
        {
            if (!field.IsPublic && !field.IsDefined(typeof(SerializeField))) continue;
            var gameObject = new GameObject(field.Name);
            scene[field.Name] = field.FieldType == typeof(GameObject) ? gameObject : gameObject.AddComponent(field.FieldType);
            field.SetValue(manager, scene[field.Name]);
        }
        ((GameObject)scene["Top"]).AddComponent<DragWindow>();
        managerObject.SetActive(true);

        var versionObject = new GameObject("VersionText");
        versionObject.SetActive(false);
        var label = new GameObject("VersionTextLabel").AddComponent<TextMeshProUGUI>();
        versionObject.AddComponent<VersionText>().VersionTextLabel = label;
        scene["VersionTextLabel"] = label;
        versionObject.SetActive(true);
    }

    /// <summary>A typed line: Escape, or the name of an active button, which clicks it.</summary>
    public static void Type(string line)
    {
        if (line == "Escape") Input.Press(KeyCode.Escape);
        else if (clicks.ContainsKey(line) && ((GameObject)scene[line]).activeSelf) clicks[line](manager);
    }

    public static string Screen()
    {
        string Text(string name) => ((TextMeshProUGUI)scene[name]).text;
        string Size(string name) => ((Image)scene[name]).sprite is Sprite sprite ? $"{sprite.rect.width}x{sprite.rect.height}" : "-";
        var buttons = scene.Where(o => o.Key.EndsWith("Button") && ((GameObject)o.Value).activeSelf).Select(o => o.Key);
        return string.Join("\n",
            Text("VersionTextLabel"),
            "Logo: " + string.Join(" ", Size("targetImage1"), Size("targetImage2"), Size("targetImage3")),
            Text("FirmwareVerText"), Text("IMGVerText"), Text("CourseVerText"),
            "Buttons: " + string.Join(" ", buttons),
            $"Progress: {((Image)scene["ProgressBar"]).fillAmount * 100:F0}%",
            "Info: " + Text("InfoText"));
    }

    public static void Main()
    {
        bool running = true;
        Application.quitting += () => running = false;
        var typed = new ConcurrentQueue<string>();
        new Thread(() =>
        {
            for (string line; (line = Console.ReadLine()) != null;) typed.Enqueue(line.Trim());
        }) { IsBackground = true }.Start();

        Build();
        string shown = null;
        while (running)
        {
            while (typed.TryDequeue(out string line)) Type(line);
            PlayerLoop.RunFrame();
            string screen = Screen();
            if (running && screen != shown) Console.WriteLine((shown = screen) + "\n");
            Thread.Sleep(16);
        }
    }
}
