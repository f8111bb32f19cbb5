/*
 * Drives the region plugin end to end through Host: each test starts the example with region
 * entries, feeds it text commands (keys, waits, clicks, joins, hosting) and checks the printed
 * screen, the log, the config file or Photon state. Photon settings, the room and Harmony patches
 * are static and shared, which is why the assembly turns off parallel test runs. Where a test
 * edits settings or room fields between commands, the next command is what observes the edit.
 */
using System;
using System.Linq;
using System.Reflection;
using System.Text.RegularExpressions;
using HarmonyLib;
using Photon.Pun;
using Photon.Realtime;
using RWF;
using UnityEngine;
using Xunit;
public class PluginTests {
    /// <summary>
    /// The entry with "-" is the one the ping-round test expects to stay unanswered, while the
    /// other two must come back near their numbers.
    /// </summary>
    static readonly string[] Regions = { "eu=30", "us=90", "asia=-" };
    static readonly MethodInfo Queue = AccessTools.Method(typeof(NetworkConnectionHandler), "DoActionWhenConnected");
    static readonly MethodInfo Connect = AccessTools.Method(typeof(PhotonNetwork), "ConnectUsingSettings");
    /// <summary>
    /// Harmony returns no patch info for a method that was never patched, so that case counts as
    /// zero prefixes; the unload test relies on this after removal.
    /// </summary>
    static int Prefixes(MethodInfo method) {
        Patches info = Harmony.GetPatchInfo(method);
        return info == null ? 0 : info.Prefixes.Count;
    }
    [Fact]
    public void LoadsNewestVersionBindsConfigAndPatches() {
        using (Host host = new Host(Regions)) {
            Assert.Contains("Loading [RegionSelector 1.0.1]", host.Output);
            Assert.Contains("Lobby toolbar ready", host.Output);
            Assert.IsType<Ixderix.Mods.RegionSelector>(host.Plugin);
            Assert.Contains("PreferredRegion = ", host.Cfg);
            // Exactly one prefix on each method shows the plugin patched them once and not again
            // on load.
            Assert.Equal(1, Prefixes(Queue));
            Assert.Equal(1, Prefixes(Connect));
        }
    }
    [Fact]
    public void ToolbarShowsInLobbyWithPanelClosed() {
        using (Host host = new Host(Regions)) {
            // Before "open" activates the lobby grid, the toolbar button is not drawn; once the
            // panel is opened with F7 the button is hidden again.
            Assert.DoesNotContain("Регионы   F7", host.Run("screen"));
            string lobby = host.Run("open", "screen");
            Assert.Contains("[Регионы   F7]", lobby);
            Assert.Contains("Рекомендуем", lobby);
            Assert.DoesNotContain("[Регионы   F7]", host.Run("F7", "screen"));
        }
    }
    [Fact]
    public void PanelOpensByToolbarAndClosesByF7() {
        using (Host host = new Host(Regions)) {
            string panel = host.Run("open", "click Регионы", "screen");
            // Before any round finishes, the count reads zero measured players out of the one
            // present.
            Assert.Contains("Замеры игроков: 0 / 1", panel);
            Assert.Contains("Среднее", panel);
            Assert.DoesNotContain("Регионы Photon", host.Run("F7", "screen"));
        }
    }
    [Fact]
    public void PingRoundLeavesOutSilentRegions() {
        using (Host host = new Host(Regions)) {
            // F6 starts a round and three seconds is enough for it to end; the logged payload
            // lists only the two answering regions, each within a range around its configured
            // value.
            string screen = host.Run("F6", "wait 3", "screen");
            Match payload = Regex.Match(host.Output, @"Ответили 2 из 3 eu=(\d+);us=(\d+)");
            Assert.True(payload.Success, host.Output);
            Assert.InRange(int.Parse(payload.Groups[1].Value), 25, 90);
            Assert.InRange(int.Parse(payload.Groups[2].Value), 85, 150);
            Assert.Contains("[ASIA | — | — | —]", screen);
        }
        // With the only region silent, opening the panel by itself starts a round, and the panel
        // ends on the no-answers message.
        using (Host host = new Host(new[] { "eu=-" })) {
            Assert.Contains("Нет ответов · F6 повторить", host.Run("F7", "wait 3", "screen"));
        }
    }
    [Fact]
    public void RoundWaitsForAppIdAndRetriesOnTimer() {
        using (Host host = new Host(Regions)) {
            // With the app id emptied, the panel asks the player to open the network lobby instead
            // of testing.
            PhotonNetwork.PhotonServerSettings.AppSettings.AppIdRealtime = "";
            Assert.Contains("Откройте сетевое лобби", host.Run("F7", "screen"));
            PhotonNetwork.PhotonServerSettings.AppSettings.AppIdRealtime = "example";
            host.Run("wait 2");
            // After the id returns, no round starts within two seconds, but one does by three and
            // a half, so the retry runs on a timer, not on the id changing.
            Assert.DoesNotContain("Testing", host.Output);
            host.Run("wait 1.5");
            Assert.Contains("Testing 3 regions", host.Output);
        }
    }
    [Fact]
    public void LookupFailsWithoutNameServer() {
        using (Host host = new Host(Regions)) {
            AppSettings settings = PhotonNetwork.PhotonServerSettings.AppSettings;
            string server = settings.Server;
            // An empty name server fails the region lookup at once.
            settings.Server = "";
            Assert.Contains("Список недоступен · F6 повторить", host.Run("F7", "screen"));
            settings.Server = server;
            // A port where nothing listens keeps the lookup pending until it gives up between the
            // last check and 12.9 s, and no ping round follows a failed lookup.
            settings.Port = Host.ClosedPort();
            Assert.Contains("Получаем список регионов…", host.Run("F6", "screen"));
            Assert.Contains("Список недоступен · F6 повторить", host.Run("wait 12.9", "screen"));
            Assert.DoesNotContain("Testing", host.Output);
        }
    }
    [Fact]
    public void PublishesPayloadOncePerRoom() {
        using (Host host = new Host(new[] { "eu=30", "us=90" })) {
            // The logged payload must equal what the plugin stored in the local player's
            // properties after hosting.
            host.Run("host", "F6", "wait 1");
            string payload = Regex.Match(host.Output, @"Ответили 2 из 2 (\S+)").Groups[1].Value;
            Assert.StartsWith("eu=", payload);
            Assert.Equal(payload, PhotonNetwork.LocalPlayer.CustomProperties["ixderix.regions.1"]);
            // Overwriting the property and waiting shows the plugin does not publish again while
            // in the same room.
            PhotonNetwork.LocalPlayer.CustomProperties["ixderix.regions.1"] = "changed";
            host.Run("wait 1");
            Assert.Equal("changed", PhotonNetwork.LocalPlayer.CustomProperties["ixderix.regions.1"]);
        }
    }
    [Fact]
    public void SummaryRanksTheRoomAndRecommendsOnlyFullRows() {
        using (Host host = new Host(new[] { "eu=30", "us=90" })) {
            host.Run("host", "F7", "wait 0.5", "join Bob eu=60;us=20", "join Carol us=30;jp=5");
            string screen = host.Run("wait 0.8", "screen");
            Assert.Contains("Замеры игроков: 3 / 3", screen);
            // With Bob at 20 and Carol at 30 for US, and the host's own value above both, the
            // second column equals the host's value and the third is the rounded mean; for mine =
            // 91, (91 + 50) / 3 = 47.
            Match us = Regex.Match(screen, @"\[US \| (\d+) \| (\d+) \| (\d+)\]");
            int mine = int.Parse(us.Groups[1].Value);
            Assert.Equal(mine, int.Parse(us.Groups[2].Value));
            Assert.Equal((int)Math.Round((mine + 50) / 3.0), int.Parse(us.Groups[3].Value));
            // EU has only two of three measurements and JP one, so their summary cells stay empty
            // and JP cannot be chosen; only US, measured by all three players, is recommended.
            Assert.Matches(@"\[EU \| \d\d \| — \| —\]", screen);
            Assert.Contains("[JP | — | — | —] (disabled)", screen);
            Assert.Contains("US\n", screen);
            // Dan measured only EU, so no region covers all four players and the recommendation
            // disappears.
            screen = host.Run("join Dan eu=10", "wait 0.8", "screen");
            Assert.Contains("Замеры игроков: 4 / 4", screen);
            Assert.DoesNotContain("US\n", screen);
        }
    }
    [Fact]
    public void ChoosingARowIsSavedAndMarked() {
        using (Host host = new Host(Regions)) {
            string screen = host.Run("F7", "wait 0.8", "click us", "screen");
            // Choosing a row marks it, shows it as the choice and writes it to the config;
            // choosing Auto writes an empty value.
            Assert.Contains("[US  • |", screen);
            Assert.Contains("Выбрано: US", screen);
            Assert.Contains("PreferredRegion = us", host.Cfg);
            Assert.Contains("Выбрано: Авто", host.Run("click Авто", "screen"));
            Assert.Contains("PreferredRegion = \n", host.Cfg);
        }
    }
    [Fact]
    public void PrivateHostConnectsToThePreferredRegion() {
        using (Host host = new Host(Regions, "[Connection]\nPreferredRegion = us\n")) {
            host.Run("host");
            // The host connects to the preferred region, and FixedRegion is null again afterwards.
            Assert.Equal("us", PhotonNetwork.CloudRegion);
            Assert.True(PhotonNetwork.IsMasterClient);
            Assert.Null(PhotonNetwork.PhotonServerSettings.AppSettings.FixedRegion);
        }
    }
    [Fact]
    public void OtherConnectionsKeepTheGameDefault() {
        // An upper-case value is not applied, and the game's default region stays.
        using (Host host = new Host(Regions, "[Connection]\nPreferredRegion = US\n")) {
            host.Run("host");
            Assert.Equal("eu", PhotonNetwork.CloudRegion);
        }
        using (Host host = new Host(Regions, "[Connection]\nPreferredRegion = us\n")) {
            // A queued action that is not HostPrivate's keeps the default region.
            NetworkConnectionHandler.instance.DoActionWhenConnected(() => PhotonNetwork.CreateRoom("X"));
            Assert.Equal("eu", PhotonNetwork.CloudRegion);
            PhotonNetwork.Disconnect();
            // HostPrivate's lambda is rebuilt by reflection so TrackConnection gets the same
            // delegate a real HostPrivate call would pass.
            Type closure = typeof(NetworkConnectionHandlerExtensions).GetNestedTypes(BindingFlags.NonPublic).Single();
            MethodInfo lambda = closure.GetMethods(BindingFlags.Instance | BindingFlags.NonPublic).Single(m => m.Name.StartsWith("<HostPrivate"));
            Action hostAction = (Action)Delegate.CreateDelegate(typeof(Action), closure.GetField("<>9").GetValue(null), lambda);
            MethodInfo track = host.Plugin.GetType().GetMethod("TrackConnection", BindingFlags.Static | BindingFlags.NonPublic);
            track.Invoke(null, new object[] { hostAction });
            // After a 0.15 s wait the tracked action no longer steers the next connect; tracked
            // again and connected with only F6 presses in between, it does.
            host.Run("wait 0.15");
            PhotonNetwork.ConnectUsingSettings(PhotonNetwork.PhotonServerSettings.AppSettings);
            Assert.Equal("eu", PhotonNetwork.CloudRegion);
            PhotonNetwork.Disconnect();
            track.Invoke(null, new object[] { hostAction });
            host.Run("F6", "F6", "F6", "F6");
            PhotonNetwork.ConnectUsingSettings(PhotonNetwork.PhotonServerSettings.AppSettings);
            Assert.Equal("us", PhotonNetwork.CloudRegion);
        }
    }
    [Fact]
    public void RehostMovesTheRoomToTheChosenRegion() {
        using (Host host = new Host(Regions)) {
            NetworkConnectionHandler old = NetworkConnectionHandler.instance;
            // Rehost needs a chosen row, a change request and a confirmation; it must land in US
            // under a new connection handler and show the region and its ping.
            host.Run("host", "F7", "wait 0.8", "click us", "click Сменить");
            Assert.Contains("Создать новую комнату в US?", host.Run("screen"));
            string screen = host.Run("click Пересоздать", "wait 1.5", "screen");
            Assert.Equal("us", PhotonNetwork.CloudRegion);
            Assert.NotSame(old, NetworkConnectionHandler.instance);
            Assert.Contains("OnGUI: Регион изменён. Пригласи друзей в новую комнату.", screen);
            Assert.Matches(@"US   \d+ мс", screen);
        }
    }
    [Fact]
    public void RehostNeedsAChoiceAndStillTheHostRole() {
        using (Host host = new Host(Regions)) {
            string screen = host.Run("host", "F7", "wait 0.8", "screen");
            // With no row chosen, the change button is disabled and a hint is shown.
            Assert.Contains("[Сменить регион] (disabled)", screen);
            Assert.Contains("Выбери регион в списке. Авто — для новых комнат.", screen);
            host.Run("click us", "click Сменить", "click Отмена");
            Assert.DoesNotContain("Создать новую комнату", host.Run("screen"));
            host.Run("click Сменить");
            // Another player holding the master role makes confirming fail with a message, and the
            // room stays in EU.
            PhotonNetwork.CurrentRoom.MasterClientId = 2;
            Assert.Contains("Смена отменена. Проверь лобби и права хоста.", host.Run("click Пересоздать", "screen"));
            Assert.Equal("eu", PhotonNetwork.CloudRegion);
        }
    }
    [Fact]
    public void InRoomStripShowsOutsideTheLobby() {
        using (Host host = new Host(Regions)) {
            host.Run("host");
            Assert.DoesNotContain("OnGUI: F7", host.Run("screen"));
            // Hiding the lobby grid stands for leaving the lobby, which is when the strip with F7
            // and the current region's ping appears.
            GameObject grid = (GameObject)typeof(PrivateRoomHandler).GetField("grid", BindingFlags.Instance | BindingFlags.NonPublic).GetValue(PrivateRoomHandler.instance);
            grid.SetActive(false);
            Assert.Matches(@"OnGUI: F7   /   EU   \d+ мс   ·   ", host.Run("wait 0.8", "screen"));
        }
    }
    [Fact]
    public void UnloadRemovesPatchesPanelAndLookup() {
        using (Host host = new Host(Regions)) {
            // With nothing listening, the lookup client is still connected when Quit runs, so the
            // test can see Quit disconnect it.
            PhotonNetwork.PhotonServerSettings.AppSettings.Port = Host.ClosedPort();
            host.Run("F7");
            LoadBalancingClient lookup = (LoadBalancingClient)host.Field("lookup");
            Assert.True(lookup.IsConnected);
            Example.Quit();
            Assert.False(lookup.IsConnected);
            // Quit must also remove both prefixes and destroy every Canvas.
            Assert.Equal(0, Prefixes(Queue) + Prefixes(Connect));
            Assert.Empty(UnityEngine.Object.FindObjectsOfType<Canvas>());
        }
    }
}
