/*
 * The host program: starts the cloud stand-in, sets up the game and the lobby, loads the plug-in
 * through the BepInEx stand-in, runs frames and reads one command a line from standard input.
 */
using System;
using System.Collections.Generic;
using System.Diagnostics;
using System.Globalization;
using System.IO;
using System.Linq;
using System.Threading;
using BepInEx;
using BepInEx.Bootstrap;
using Photon.Pun;
using Photon.Realtime;
using RWF;
using UnityEngine;
using UnityEngine.UI;
public static class Example {
    /// <summary>
    /// The player property under which every client of the plug-in publishes its pings.
    /// </summary>
    const string Key = "ixderix.regions.1";
    static PhotonCloud cloud;
    public static void Main(string[] args) {
        Start(args, Paths.ConfigPath);
        string line;
        while ((line = Console.ReadLine()) != null && Run(line, Console.Out)) { }
        Quit();
    }
    /// <summary>
    /// regions: "code=ms" for a region server that answers after ms, "code=-" for one that never
    /// answers.
    /// </summary>
    public static void Start(string[] regions, string configPath) {
        cloud = new PhotonCloud(regions.Select(r => r.Split('=')).Select(p => new KeyValuePair<string, int?>(p[0], p[1] == "-" ? (int?)null : int.Parse(p[1]))));
        PhotonNetwork.NetworkingClient = new LoadBalancingClient();
        PhotonNetwork.LocalPlayer = new Player(1, "Host", true);
        PhotonNetwork.CurrentRoom = null;
        PhotonNetwork.PhotonServerSettings.AppSettings = new AppSettings {
            AppIdRealtime = "example", AppVersion = "1.0", Server = cloud.NameServer.Address.ToString(), Port = cloud.NameServer.Port
        };
        Paths.ConfigPath = configPath;
        Engine.Scene = Scene;
        Scene();
        Chainloader.Load(typeof(Ixderix.Mods.RegionSelector).Assembly);
        Engine.Frame();
    }
    static void Scene() {
        new GameObject("NetworkConnectionHandler").AddComponent<NetworkConnectionHandler>();
        new GameObject("PrivateRoomHandler").AddComponent<PrivateRoomHandler>();
    }
    public static void Quit() {
        Engine.Quit();
        cloud.Dispose();
    }
    /// <summary>
    /// Runs one command and then a frame; false on quit.
    /// </summary>
    public static bool Run(string line, TextWriter output) {
        string[] words = line.Trim().Split(new[] { ' ' }, 3, StringSplitOptions.RemoveEmptyEntries);
        if (words.Length == 0) return true;
        switch (words[0]) {
        case "F6": case "F7": Input.Press((KeyCode)Enum.Parse(typeof(KeyCode), words[0])); break;
        case "click": Click(line.Trim().Substring(5).Trim(), output); break;
        case "open": PrivateRoomHandler.instance.Open(); break;
        case "host": PrivateRoomHandler.instance.Open(); NetworkConnectionHandler.instance.HostPrivate(); break;
        case "join": Join(words[1], words.Length > 2 ? words[2] : "", output); break;
        case "wait": Wait(double.Parse(words[1], CultureInfo.InvariantCulture)); break;
        case "screen": Print(output); break;
        case "quit": return false;
        default: output.WriteLine("Commands: F6, F7, click TEXT, open, host, join NAME PAYLOAD, wait SECONDS, screen, quit"); break;
        }
        Engine.Frame();
        return true;
    }
    /// <summary>
    /// Runs frames, about 60 a second.
    /// </summary>
    public static void Wait(double seconds) {
        Stopwatch clock = Stopwatch.StartNew();
        while (clock.Elapsed.TotalSeconds < seconds) { Engine.Frame(); Thread.Sleep(16); }
    }
    /// <summary>
    /// A button's caption is the text of its first child, a row's that of its first cell.
    /// </summary>
    static void Click(string caption, TextWriter output) {
        Button button = UnityEngine.Object.FindObjectsOfType<Button>().FirstOrDefault(b => b.interactable && b.transform.GetChild(0).GetComponent<Text>().text.StartsWith(caption, StringComparison.OrdinalIgnoreCase));
        if (button) button.Click();
        else output.WriteLine("No visible, interactable button: " + caption);
    }
    static void Join(string name, string payload, TextWriter output) {
        Room room = PhotonNetwork.CurrentRoom;
        if (room == null) { output.WriteLine("Not in a room"); return; }
        Player player = new Player(room.Players.Keys.Max() + 1, name, false);
        player.CustomProperties[Key] = payload;
        room.Players[player.ActorNumber] = player;
    }
    static void Print(TextWriter output) {
        output.WriteLine("Photon: " + (PhotonNetwork.InRoom ? "room " + PhotonNetwork.CurrentRoom.Name + " in " + PhotonNetwork.CloudRegion : PhotonNetwork.IsConnected ? "connected to " + PhotonNetwork.CloudRegion : "not connected"));
        foreach (Canvas canvas in UnityEngine.Object.FindObjectsOfType<Canvas>()) Print(canvas.transform, output);
        foreach (string text in GUI.drawn) output.WriteLine("OnGUI: " + text);
    }
    static void Print(Transform node, TextWriter output) {
        if (!node.gameObject.activeSelf) return;
        Button button = node.GetComponent<Button>();
        Text text = node.GetComponent<Text>();
        if (button) {
            string[] cells = Enumerable.Range(0, node.childCount).Select(i => node.GetChild(i).GetComponent<Text>().text).ToArray();
            output.WriteLine("[" + string.Join(" | ", cells) + "]" + (button.interactable ? "" : " (disabled)"));
            return;
        }
        if (text && text.text != "") output.WriteLine(text.text);
        for (int i = 0; i < node.childCount; i++) Print(node.GetChild(i), output);
    }
}
