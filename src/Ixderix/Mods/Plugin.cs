/*
 * Runs a BepInEx plugin that measures the local round-trip time to each region and publishes the
 * results in a player custom property. It also combines everyone's results into a table and a
 * recommended region. Update drives everything: it checks whether the lobby is visible, reads the
 * hotkeys, steps the region-list lookup or the ping round, and auto-refreshes. It also publishes
 * results, rebuilds the table through Summarize and redraws the panel. The results pass from
 * probes through payload into the room, and back through Summarize into the lines list that the
 * panel draws. Lobby detection reads two fields of the lobby's private room type found by
 * reflection when the plugin starts.
 */
using System;
using System.Collections.Generic;
using System.Reflection;
using BepInEx;
using UnityEngine;
using UnityEngine.UI;
using Photon.Pun;
using Photon.Realtime;
namespace Ixderix.Mods {
    [BepInPlugin("ixderix.rounds.regionselector", "RegionSelector", "1.0.1")]
    public partial class RegionSelector : BaseUnityPlugin {
        /// <summary>
        /// The player custom property key under which each client publishes its payload string.
        /// </summary>
        const string Key = "ixderix.regions.1";
        /// <summary>
        /// A separate Photon client used only to fetch the region list when the main client has
        /// none. It is non-null only while that lookup runs.
        /// </summary>
        LoadBalancingClient lookup;
        static readonly Color Mint = new Color(.32f, .98f, .79f);
        static readonly Color Slate = new Color(.12f, .25f, .37f);
        static readonly Color Muted = new Color(.73f, .81f, .89f);
        static readonly Color Navy = new Color(.035f, .07f, .13f, .98f);
        readonly List<RegionPinger> jobs = new List<RegionPinger>();
        /// <summary>
        /// Copies of the regions being pinged. Their Ping values become the payload in Finish.
        /// </summary>
        readonly List<Region> probes = new List<Region>();
        /// <summary>
        /// Table rows in the form "CODE|mine|max|average", written by Summarize and split by
        /// DrawRows.
        /// </summary>
        readonly List<string> lines = new List<string>();
        string payload = "", best = "", status = "Ожидание Photon";
        string current = "—", notice = "";
        /// <summary>
        /// The room in which the current payload was last published. Clearing it triggers another
        /// publish.
        /// </summary>
        Room published;
        bool open, working;
        /// <summary>
        /// count is set by RegionScores.Rank in Summarize; total is this client plus every active
        /// remote player.
        /// </summary>
        int count, total = 1;
        /// <summary>
        /// deadline limits the current lookup or ping round, next is the time of the next automatic
        /// request, and refresh throttles the summary and redraw work.
        /// </summary>
        float deadline, next, refresh;
        Font font;
        GameObject panel, toolbar;
        Text connection, recommended, selection, detail;
        RectTransform list;
        Button updateButton, changeButton;
        GameObject confirm;
        Text prompt, guidance;
        readonly List<Button> rows = new List<Button>();
        bool lobby;
        Button measure;
        Text summary;
        /// <summary>
        /// The private room handler's static instance field and its grid field, found in Start.
        /// Both stay null if the lobby assembly is not loaded.
        /// </summary>
        FieldInfo handler, grid;
        void Start() {
            foreach (Assembly assembly in AppDomain.CurrentDomain.GetAssemblies()) {
                if (assembly.GetName().Name != "RoundsWithFriends") continue;
                Type type = assembly.GetType("RWF.PrivateRoomHandler");
                // The loop stops at the first assembly with the matching name whether or not the
                // fields are found.
                if (type == null) return;
                handler = type.GetField("instance", BindingFlags.Public | BindingFlags.NonPublic | BindingFlags.Static);
                grid = type.GetField("grid", BindingFlags.Instance | BindingFlags.Public | BindingFlags.NonPublic);
                if (handler == null || grid == null) break;
                Logger.LogInfo("Lobby toolbar ready");
                return;
            }
        }
        bool LobbyVisible() {
            if (handler == null || grid == null) return false;
            Component instance = handler.GetValue(null) as Component;
            if (!instance) return false;
            GameObject value = grid.GetValue(instance) as GameObject;
            // The lobby counts as visible only while the handler instance exists and its grid
            // object is active in the hierarchy.
            return value && value.activeInHierarchy;
        }
        RectTransform Box(Transform parent, string title, float right, float top, float width, float height) {
            RectTransform rect = new GameObject(title, typeof(RectTransform)).GetComponent<RectTransform>();
            rect.SetParent(parent, false);
            // Anchors and pivot are set to the top-right corner, so right and top are distances
            // from the parent's top-right. With right 18 and top 16, the box sits 18 units in from
            // the right edge and 16 down from the top.
            rect.anchorMin = rect.anchorMax = rect.pivot = Vector2.one;
            rect.sizeDelta = new Vector2(width, height);
            rect.anchoredPosition = new Vector2(-right, -top);
            return rect;
        }
        Text Caption(RectTransform rect, string title, int size, Color color) {
            Text text = rect.gameObject.AddComponent<Text>();
            // Captions do not receive raycasts, so clicks on a label reach the button underneath.
            text.font = font; text.fontSize = size; text.text = title; text.color = color; text.raycastTarget = false;
            text.alignment = TextAnchor.MiddleCenter; text.supportRichText = false;
            return text;
        }
        Button ActionButton(string title, float right, float width, Color bg, Color ink, UnityEngine.Events.UnityAction click) {
            RectTransform rect = Box(toolbar.transform, title, right, 18, width, 46);
            Image image = rect.gameObject.AddComponent<Image>(); image.color = bg;
            Button button = rect.gameObject.AddComponent<Button>(); button.targetGraphic = image;
            ColorBlock colors = button.colors;
            colors.normalColor = Color.white * .88f; colors.highlightedColor = Color.white; colors.pressedColor = new Color(.64f, .74f, .79f);
            colors.fadeDuration = .08f;
            button.colors = colors;
            button.navigation = new Navigation { mode = Navigation.Mode.None };
            button.onClick.AddListener(click);
            Text label = Caption(Box(rect, "Label", 0, 0, width, 46), title, 18, ink);
            label.fontStyle = FontStyle.Bold;
            return button;
        }
        void CreateToolbar() {
            toolbar = new GameObject("RegionSelectorToolbar", typeof(RectTransform), typeof(Canvas), typeof(CanvasScaler), typeof(GraphicRaycaster));
            UnityEngine.Object.DontDestroyOnLoad(toolbar);
            Canvas canvas = toolbar.GetComponent<Canvas>();
            canvas.renderMode = RenderMode.ScreenSpaceOverlay;
            canvas.sortingOrder = 31000;
            CanvasScaler scaler = toolbar.GetComponent<CanvasScaler>();
            scaler.uiScaleMode = CanvasScaler.ScaleMode.ScaleWithScreenSize;
            scaler.referenceResolution = new Vector2(1440, 900);
            scaler.screenMatchMode = CanvasScaler.ScreenMatchMode.Expand;
            // The two buttons sit side by side: refresh covers 18 to 224 from the right edge and
            // regions covers 232 to 394. The summary below spans the same 376 units.
            ActionButton("Регионы   F7", 232, 162, Mint, Navy, Toggle);
            measure = ActionButton("Обновить пинг   F6", 18, 206, Slate, Color.white, Refresh);
            summary = Caption(Box(toolbar.transform, "Connection", 18, 68, 376, 32), "", 17, Color.white);
            summary.alignment = TextAnchor.MiddleRight;
        }
        /// <summary>
        /// Setting refresh to 0 makes the next Update redraw at once instead of waiting for the
        /// throttle.
        /// </summary>
        void Toggle() { open = !open; refresh = 0; SyncToolbar(); }
        void Refresh() { open = true; refresh = 0; SyncToolbar(); Request(); }
        void SetLobbyVisible(bool visible) {
            // Leaving the lobby also closes the panel.
            if (lobby && !visible) open = false;
            lobby = visible;
            if (lobby && !toolbar) CreateToolbar();
            SyncToolbar();
        }
        void SyncToolbar() {
            SyncPanel();
            if (!toolbar) return;
            // The toolbar shows only in the lobby while the panel is closed, because the panel has
            // its own buttons.
            bool show = lobby && !open;
            if (toolbar.activeSelf != show) toolbar.SetActive(show);
            if (!show) return;
            bool busy = working || lookup != null;
            measure.interactable = !busy;
            string text = current + "    /    " + (busy ? "Замеряем пинг…" : "Рекомендуем   " + best);
            // The text is assigned only when it changes, so an unchanged label is not rebuilt on
            // every frame.
            if (summary.text != text) summary.text = text;
        }
        void Awake() {
            font = Font.CreateDynamicFontFromOSFont("Arial", 20);
            BindRegion();
            Logger.LogInfo("F7 regions / F6 refresh");
        }
        void OnDestroy() {
            if (panel) Destroy(panel);
            // Removes both patches and clears the static reference, so any callback still pending
            // does nothing.
            if (hooks != null) hooks.UnpatchSelf();
            active = null;
            if (toolbar) Destroy(toolbar);
            if (lookup != null) lookup.Disconnect(DisconnectCause.DisconnectByClientLogic);
        }
        void Request() {
            // Only one lookup or ping round runs at a time.
            if (working || lookup != null) return;
            LoadBalancingClient client = PhotonNetwork.NetworkingClient;
            if (client == null) return;
            RegionHandler regionHandler = client.RegionHandler;
            // The main client's region list is reused when it has one. If Photon is still pinging,
            // the request is skipped for now and retried later by Update.
            if (regionHandler != null && regionHandler.EnabledRegions != null && regionHandler.EnabledRegions.Count > 0) {
                if (regionHandler.IsPinging) { status = "Photon выбирает регион…"; return; }
                Begin(regionHandler.EnabledRegions);
                return;
            }
            string appId = client.AppId;
            // Falls back to the app id from the project's server settings when the client has
            // none.
            if (string.IsNullOrEmpty(appId) && PhotonNetwork.PhotonServerSettings) appId = PhotonNetwork.PhotonServerSettings.AppSettings.AppIdRealtime;
            if (string.IsNullOrEmpty(appId)) { status = "Откройте сетевое лобби"; return; }
            lookup = new LoadBalancingClient(ExitGames.Client.Photon.ConnectionProtocol.Udp);
            lookup.AppId = appId;
            lookup.AppVersion = client.AppVersion;
            deadline = Time.unscaledTime + 12;
            status = "Получаем список регионов…";
            // If the name-server connection cannot start, the lookup is dropped and the retry
            // timer starts.
            if (!lookup.ConnectToNameServer()) StopLookup();
        }
        void StopLookup() {
            // The field is cleared before Disconnect, so checks of lookup see no lookup while it
            // shuts down.
            LoadBalancingClient pending = lookup; lookup = null;
            if (pending != null) pending.Disconnect(DisconnectCause.DisconnectByClientLogic);
            status = "Список недоступен · F6 повторить";
            // The next automatic attempt comes after 30 seconds.
            next = Time.unscaledTime + 30;
        }
        void Begin(List<Region> regions) {
            jobs.Clear(); probes.Clear();
            foreach (Region region in regions) {
                // Each region is pinged through a new Region object, so the results are kept apart
                // from the main client's Region objects.
                Region probe = new Region(region.Code, region.HostAndPort);
                probes.Add(probe);
                try {
                    RegionPinger pinger = new RegionPinger(probe, delegate { });
                    // A region whose pinger fails to start keeps Ping 0, so Finish leaves it out.
                    if (pinger.Start()) jobs.Add(pinger);
                } catch (Exception error) { Logger.LogWarning(probe.Code + " " + error.Message); }
            }
            working = true;
            // The round ends when every started pinger is done or after 15 seconds, whichever
            // comes first.
            deadline = Time.unscaledTime + 15;
            status = "Замеряем пинг…";
            Logger.LogInfo("Testing " + probes.Count + " regions");
        }
        void Finish() {
            working = false;
            List<string> values = new List<string>();
            // Keeps only positive pings below the failure value, with lowercased codes. For
            // example, eu 45 and us 130 become "eu=45;us=130".
            foreach (Region region in probes) if (region.Ping > 0 && region.Ping < RegionPinger.PingWhenFailed) values.Add(region.Code.ToLowerInvariant() + "=" + region.Ping);
            payload = String.Join(";", values.ToArray());
            // Clearing this makes Update publish the new payload in the current room.
            published = null;
            status = values.Count == 0 ? "Нет ответов · F6 повторить" : "Ответили " + values.Count + " из " + probes.Count;
            // A round with no answers is retried after 30 seconds; otherwise the next automatic
            // refresh is after 120 seconds.
            next = Time.unscaledTime + (values.Count == 0 ? 30 : 120);
            refresh = 0;
            Logger.LogInfo(status + " " + payload);
        }
        void Update() {
            // Nothing runs while the rehost coroutine controls the connection.
            if (rehosting) return;
            SetLobbyVisible(LobbyVisible());
            if (Input.GetKeyDown(KeyCode.F7)) Toggle();
            if (Input.GetKeyDown(KeyCode.F6)) Refresh();
            float now = Time.unscaledTime;
            Room room = PhotonNetwork.OfflineMode ? null : PhotonNetwork.CurrentRoom;
            // Leaving a room clears the published flag, so the payload is sent again in the next
            // room.
            if (room == null) published = null;
            if (lookup != null) {
                // The lookup client must be serviced every frame to make progress. When it
                // receives the region list, it is shut down and the list is pinged.
                lookup.Service();
                RegionHandler from = lookup.RegionHandler;
                if (from != null && from.EnabledRegions != null && from.EnabledRegions.Count > 0) { StopLookup(); Begin(from.EnabledRegions); }
                else if (now > deadline) StopLookup();
            } else if (working) {
                if (now > deadline || jobs.TrueForAll(delegate(RegionPinger job) { return job.Done; })) Finish();
            } else if (now >= next && (open || room != null)) { next = now + 3; Request(); }
            if (now < refresh) return;
            // Everything below runs at most about once every 0.65 seconds.
            refresh = now + .65f;
            // The payload is published once per room and not while a round is in progress; the
            // room is marked as published only when SetCustomProperties returns true.
            if (room != null && room != published && !working) {
                ExitGames.Client.Photon.Hashtable props = new ExitGames.Client.Photon.Hashtable();
                props[Key] = payload;
                if (PhotonNetwork.LocalPlayer.SetCustomProperties(props)) published = room;
            }
            if (open || room != null) Summarize(room);
            if (open) DrawRows();
        }
        /// <summary>
        /// Zero or negative means no measurement and shows a dash.
        /// </summary>
        static string Ms(int v) { return v <= 0 ? "—" : v.ToString(); }
        static string RegionCode(string cloud) {
            if (string.IsNullOrEmpty(cloud)) return "";
            int slash = cloud.IndexOf('/');
            return slash < 0 ? cloud : cloud.Substring(0, slash);
        }
        void Summarize(Room room) {
            string localRegion = RegionCode(PhotonNetwork.CloudRegion);
            // Shows the current region in upper case with the ping of the main connection, or the
            // offline text.
            current = string.IsNullOrEmpty(localRegion) || PhotonNetwork.OfflineMode ? "Вне сети" : localRegion.ToUpperInvariant() + "   " + PhotonNetwork.GetPing() + " мс";
            List<string> payloads = new List<string> { payload };
            total = 1;
            if (room != null) foreach (Player player in room.Players.Values)
                    if (!player.IsLocal && !player.IsInactive) { total++; payloads.Add(player.CustomProperties[Key] as string); }
            Dictionary<string, int> byCode = RegionScores.Parse(payload);
            List<RegionScores.Row> ranked = RegionScores.Rank(payloads.ToArray(), out count);
            // A region is recommended only if the top-ranked row has a value from count players
            // and this client also measured it; otherwise a dash is shown.
            best = ranked.Count > 0 && ranked[0].Count == count && byCode.ContainsKey(ranked[0].Code) ? ranked[0].Code.ToUpperInvariant() : "—";
            lines.Clear();
            HashSet<string> seen = new HashSet<string>();
            foreach (RegionScores.Row row in ranked) {
                int local; byCode.TryGetValue(row.Code, out local);
                bool complete = row.Count == count;
                // Max and average are shown only when the row has values from count players. For
                // example, a sum of 250 over 3 gives 83.33, which rounds to 83.
                lines.Add(row.Code.ToUpperInvariant() + "|" + Ms(local) + "|" + (complete ? Ms(row.Max) : "—") + "|" + (complete ? Ms((int)Math.Round(row.Sum / (double)row.Count)) : "—"));
                seen.Add(row.Code);
            }
            // Probed regions that appear in no ranked row are added at the end with dashes, so
            // every region that was tried is still listed.
            foreach (Region region in probes) if (!seen.Contains(region.Code.ToLowerInvariant())) lines.Add(region.Code.ToUpperInvariant() + "|—|—|—");
        }
    }
}
