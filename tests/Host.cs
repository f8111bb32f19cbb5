using System;
using System.IO;
using System.Linq;
using System.Net;
using System.Net.Sockets;
using System.Reflection;
using BepInEx.Bootstrap;
using Xunit;
[assembly: CollectionBehavior(DisableTestParallelization = true)]
/// <summary>
/// The example's host for one test: its commands' output and the log lines land in Output.
/// </summary>
sealed class Host : IDisposable {
    readonly TextWriter console = Console.Out;
    readonly StringWriter output = new StringWriter();
    public readonly string Config = Path.Combine(Path.GetTempPath(), Guid.NewGuid().ToString("N"));
    public Host(string[] regions, string config = null) {
        Console.SetOut(output);
        if (config != null) {
            Directory.CreateDirectory(Config);
            File.WriteAllText(Path.Combine(Config, "ixderix.rounds.regionselector.cfg"), config);
        }
        Example.Start(regions, Config);
    }
    public string Output { get { return output.ToString(); } }
    /// <summary>
    /// Runs the commands and returns what the last one printed.
    /// </summary>
    public string Run(params string[] commands) {
        int start = output.GetStringBuilder().Length;
        foreach (string command in commands) Example.Run(command, output);
        return Output.Substring(start);
    }
    public string Cfg { get { return File.ReadAllText(Path.Combine(Config, "ixderix.rounds.regionselector.cfg")); } }
    public object Plugin { get { return Chainloader.ManagerObject.GetComponent<BepInEx.BaseUnityPlugin>(); } }
    public object Field(string name) { return Plugin.GetType().GetField(name, BindingFlags.Instance | BindingFlags.NonPublic).GetValue(Plugin); }
    /// <summary>
    /// A port on this machine where nothing listens.
    /// </summary>
    public static int ClosedPort() {
        using (UdpClient socket = new UdpClient(new IPEndPoint(IPAddress.Loopback, 0))) return ((IPEndPoint)socket.Client.LocalEndPoint).Port;
    }
    public void Dispose() {
        Example.Quit();
        Console.SetOut(console);
    }
}
