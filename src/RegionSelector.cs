/*
 * Adds a lobby toolbar and an IMGUI panel that measure ping to each Photon region and compare the
 * results across the room. Update drives everything: it polls lobby visibility through reflection
 * and starts a request on a timer or hotkey. A request either pings the main client's enabled
 * regions directly, or first connects a separate client to the name server to fetch the region
 * list. The compact result string is then published once per room as a player custom property, and
 * Summarize merges it with every active remote player's string into the rows that OnGUI draws. The
 * fields lookup and working act as one in-flight guard, so a fetch and a ping never overlap.
 */
using System;
using System.Collections.Generic;
using System.Reflection;
using BepInEx;
using ExitGames.Client.Photon;
using Photon.Pun;
using Photon.Realtime;
using UnityEngine;
using UnityEngine.UI;

[BepInPlugin("ixderix.rounds.regionselector", "RegionSelector", "1.0.0")]
public class RegionSelector : BaseUnityPlugin
{
    /// <summary>
    /// Property key shared by all clients; Summarize reads the same key from remote players, so it
    /// must match on every side.
    /// </summary>
    const string Key = "ixderix.regions.1";
    static readonly Color Mint = new Color(.32f, .98f, .79f);
    static readonly Color Muted = new Color(.73f, .81f, .89f);
    static readonly Color Navy = new Color(.035f, .07f, .13f, .98f);
    /// <summary>
    /// jobs holds only pingers that started; probes holds fresh Region copies, so measuring writes
    /// into these and not into the client's own region list.
    /// </summary>
    readonly List<RegionPinger> jobs = new List<RegionPinger>();
    readonly List<Region> probes = new List<Region>();
    readonly List<string> lines = new List<string>();
    LoadBalancingClient lookup;
    Room published;
    bool open;
    bool working;
    /// <summary>
    /// payload holds "code=ms" pairs joined by ';' and stays empty until the first measurement
    /// finishes.
    /// </summary>
    string payload = "", best = "", status = "Ожидание Photon", current = "—";
    /// <summary>
    /// count is the number of participants with measurements, as reported by Rank; total is the
    /// local player plus active remote players.
    /// </summary>
    int count, total = 1;
    /// <summary>
    /// deadline times out the current fetch or ping, and next is the earliest automatic retry.
    /// refresh throttles publishing and summarizing; setting it to 0 forces both on the next frame.
    /// </summary>
    float deadline, next, refresh;
    Vector2 scroll;
    Font font;
    Texture2D white;
    FieldInfo handler, grid;
    GameObject toolbar;
    bool lobby;
    Button measure;
    Text summary;

    void Start()
    {
        // Caches reflection handles into one named assembly's lobby handler. If either field is
        // missing, handler or grid stays null, LobbyVisible stays false and the toolbar is never
        // built.
        foreach (Assembly item in AppDomain.CurrentDomain.GetAssemblies())
        {
            if (item.GetName().Name != "RoundsWithFriends") continue;
            Type type = item.GetType("RWF.PrivateRoomHandler");
            if (type == null) break;
            handler = type.GetField("instance", BindingFlags.Public | BindingFlags.Static | BindingFlags.NonPublic);
            grid = type.GetField("grid", BindingFlags.Instance | BindingFlags.Public | BindingFlags.NonPublic);
            if (handler != null && grid != null) { Logger.LogInfo("Lobby toolbar ready"); return; }
            break;
        }
    }
    /// <summary>
    /// True only when the handler's static instance exists and its grid object is active in the
    /// hierarchy.
    /// </summary>
    bool LobbyVisible()
    {
        if (handler == null || grid == null) return false;
        Component owner = handler.GetValue(null) as Component;
        if (!owner) return false;
        GameObject list = grid.GetValue(owner) as GameObject;
        return list && list.activeInHierarchy;
    }
    /// <summary>
    /// Anchors and pivot sit at the top-right corner, so right and top are inward offsets from the
    /// parent's corner: right 18, top 68 puts the box's corner 18 units left and 68 below.
    /// </summary>
    RectTransform Box(Transform parent, string title, float right, float top, float width, float height)
    {
        RectTransform rect = new GameObject(title, typeof(RectTransform)).GetComponent<RectTransform>();
        rect.SetParent(parent, false);
        rect.anchorMin = rect.anchorMax = rect.pivot = Vector2.one;
        rect.sizeDelta = new Vector2(width, height);
        rect.anchoredPosition = new Vector2(-right, -top);
        return rect;
    }
    Text Caption(RectTransform rect, string title, int size, Color color)
    {
        Text text = rect.gameObject.AddComponent<Text>();
        text.font = font; text.fontSize = size; text.text = title; text.color = color; text.raycastTarget = false;
        text.alignment = TextAnchor.MiddleCenter; text.supportRichText = false;
        return text;
    }
    Button ActionButton(string title, float right, float width, Color bg, Color ink, UnityEngine.Events.UnityAction click)
    {
        RectTransform rect = Box(toolbar.transform, title, right, 18, width, 46);
        Image image = rect.gameObject.AddComponent<Image>(); image.color = bg;
        Button button = rect.gameObject.AddComponent<Button>(); button.targetGraphic = image;
        ColorBlock colors = button.colors;
        colors.normalColor = Color.white * .88f; colors.highlightedColor = Color.white;
        colors.pressedColor = new Color(.64f, .74f, .79f); colors.fadeDuration = .08f;
        button.colors = colors; button.navigation = new Navigation { mode = Navigation.Mode.None };
        button.onClick.AddListener(click);
        // The label box has zero offset and the same size, so it covers the whole button.
        Text text = Caption(Box(rect, "Label", 0, 0, width, 46), title, 18, ink); text.fontStyle = FontStyle.Bold;
        return button;
    }
    void CreateToolbar()
    {
        toolbar = new GameObject("RegionSelectorToolbar", typeof(RectTransform), typeof(Canvas), typeof(CanvasScaler), typeof(GraphicRaycaster));
        DontDestroyOnLoad(toolbar);
        // The high sorting order draws the toolbar above the game's own canvases.
        Canvas canvas = toolbar.GetComponent<Canvas>(); canvas.renderMode = RenderMode.ScreenSpaceOverlay; canvas.sortingOrder = 31000;
        CanvasScaler scaler = toolbar.GetComponent<CanvasScaler>(); scaler.uiScaleMode = CanvasScaler.ScaleMode.ScaleWithScreenSize;
        scaler.referenceResolution = new Vector2(1440, 900); scaler.screenMatchMode = CanvasScaler.ScreenMatchMode.Expand;
        // The first button ends 232 units from the right edge, leaving room for the 206-wide
        // refresh button at 18 plus an 8-unit gap.
        ActionButton("Регионы   F7", 232, 162, Mint, Navy, Toggle);
        measure = ActionButton("Обновить пинг   F6", 18, 206, new Color(.12f, .25f, .37f), Color.white, Refresh);
        summary = Caption(Box(toolbar.transform, "Connection", 18, 68, 376, 32), "", 17, Color.white);
        summary.alignment = TextAnchor.MiddleRight;
    }
    void Toggle() { open = !open; refresh = 0; SyncToolbar(); }
    void Refresh() { open = true; refresh = 0; SyncToolbar(); Request(); }
    /// <summary>
    /// Leaving the lobby closes the panel; the toolbar is built lazily the first time the lobby is
    /// seen.
    /// </summary>
    void SetLobbyVisible(bool visible)
    {
        if (lobby && !visible) open = false;
        lobby = visible;
        if (lobby && !toolbar) CreateToolbar();
        SyncToolbar();
    }
    /// <summary>
    /// The toolbar shows only in the lobby with the panel closed, because the open panel repeats
    /// the same information.
    /// </summary>
    void SyncToolbar()
    {
        if (!toolbar) return;
        bool visible = lobby && !open;
        if (toolbar.activeSelf != visible) toolbar.SetActive(visible);
        if (!visible) return;
        bool active = working || lookup != null;
        measure.interactable = !active;
        string line = current + "    /    " + (active ? "Замеряем пинг…" : "Рекомендуем   " + best);
        if (summary.text != line) summary.text = line;
    }
    void Awake()
    {
        font = Font.CreateDynamicFontFromOSFont("Arial", 20);
        white = Texture2D.whiteTexture;
        Logger.LogInfo("F7 regions / F6 refresh");
    }
    void OnDestroy()
    {
        if (toolbar) Destroy(toolbar);
        if (lookup != null) lookup.Disconnect(DisconnectCause.DisconnectByClientLogic);
    }
    /// <summary>
    /// Prefers regions the main client already knows, and waits while it is pinging rather than
    /// pinging twice. Otherwise it opens a separate UDP client on the name server, falling back to
    /// the app id in the server settings, with a 12-second deadline.
    /// </summary>
    void Request()
    {
        if (working || lookup != null) return;
        LoadBalancingClient client = PhotonNetwork.NetworkingClient;
        if (client == null) return;
        RegionHandler regionHandler = client.RegionHandler;
        if (regionHandler != null && regionHandler.EnabledRegions != null && regionHandler.EnabledRegions.Count > 0)
        {
            if (regionHandler.IsPinging) { status = "Photon выбирает регион…"; return; }
            Begin(regionHandler.EnabledRegions); return;
        }
        string app = client.AppId;
        if (string.IsNullOrEmpty(app) && PhotonNetwork.PhotonServerSettings) app = PhotonNetwork.PhotonServerSettings.AppSettings.AppIdRealtime;
        if (string.IsNullOrEmpty(app)) { status = "Откройте сетевое лобби"; return; }
        lookup = new LoadBalancingClient(ConnectionProtocol.Udp);
        lookup.AppId = app; lookup.AppVersion = client.AppVersion; deadline = Time.unscaledTime + 12;
        status = "Получаем список регионов…";
        // A failed connect start drops the lookup at once and schedules a retry 30 seconds later.
        if (!lookup.ConnectToNameServer()) StopLookup();
    }
    void StopLookup()
    {
        // The field is cleared before disconnecting, so the in-flight guard is released even if
        // Disconnect misbehaves.
        LoadBalancingClient old = lookup; lookup = null;
        if (old != null) old.Disconnect(DisconnectCause.DisconnectByClientLogic);
        status = "Список недоступен · F6 повторить"; next = Time.unscaledTime + 30;
    }
    /// <summary>
    /// A pinger that fails to start or throws is left out of jobs, but its probe stays in probes.
    /// It therefore still counts in "of N" and shows as dashes. The callback is empty because
    /// completion is polled through Done.
    /// </summary>
    void Begin(List<Region> regions)
    {
        jobs.Clear(); probes.Clear();
        foreach (Region item in regions)
        {
            Region probe = new Region(item.Code, item.HostAndPort); probes.Add(probe);
            try
            {
                RegionPinger job = new RegionPinger(probe, _ => { });
                if (job.Start()) jobs.Add(job);
            }
            catch (Exception exception) { Logger.LogWarning(probe.Code + " " + exception.Message); }
        }
        working = true; deadline = Time.unscaledTime + 15; status = "Замеряем пинг…";
        Logger.LogInfo("Testing " + probes.Count + " regions");
    }
    /// <summary>
    /// Keeps only pings above 0 and below the failure value, with lowercased codes. For example, eu
    /// at 45 and a failed us give "eu=45" and "1 of 2". Clearing published makes Update resend the
    /// new payload.
    /// </summary>
    void Finish()
    {
        working = false;
        List<string> rows = new List<string>();
        foreach (Region item in probes)
            if (item.Ping > 0 && item.Ping < RegionPinger.PingWhenFailed) rows.Add(item.Code.ToLowerInvariant() + "=" + item.Ping);
        payload = string.Join(";", rows.ToArray()); published = null;
        status = rows.Count == 0 ? "Нет ответов · F6 повторить" : "Ответили " + rows.Count + " из " + probes.Count;
        next = Time.unscaledTime + (rows.Count == 0 ? 30 : 120); refresh = 0;
        Logger.LogInfo(status + " " + payload);
    }
    void Update()
    {
        SetLobbyVisible(LobbyVisible());
        if (Input.GetKeyDown(KeyCode.F7)) Toggle();
        if (Input.GetKeyDown(KeyCode.F6)) Refresh();
        float now = Time.unscaledTime;
        // Offline mode is treated the same as having no room.
        Room room = PhotonNetwork.OfflineMode ? null : PhotonNetwork.CurrentRoom;
        if (room == null) published = null;
        if (lookup != null)
        {
            // Service must run every frame to pump the lookup client. Once the region list
            // arrives, the lookup is dropped and pinging starts on that list.
            lookup.Service(); RegionHandler regionHandler = lookup.RegionHandler;
            if (regionHandler != null && regionHandler.EnabledRegions != null && regionHandler.EnabledRegions.Count > 0) { StopLookup(); Begin(regionHandler.EnabledRegions); }
            else if (now > deadline) StopLookup();
        }
        else if (working)
        {
            // With no started jobs, TrueForAll returns true, so Finish runs on the next frame.
            if (now > deadline || jobs.TrueForAll(job => job.Done)) Finish();
        }
        else if (now >= next && (open || room != null)) { next = now + 3; Request(); }
        // The rest runs at most every 0.65 seconds.
        if (now < refresh) return; refresh = now + .65f;
        // Publishes once per room and never mid-measurement. An early empty payload is replaced
        // when Finish clears published.
        if (room != null && room != published && !working)
        {
            Hashtable table = new Hashtable(); table[Key] = payload;
            // published is set only on success, so a rejected call is retried on the next tick.
            if (PhotonNetwork.LocalPlayer.SetCustomProperties(table)) published = room;
        }
        if (open || room != null) Summarize(room);
    }
    static string Ms(int value) { return value <= 0 ? "—" : value.ToString(); }
    /// <summary>
    /// tables[0] is always the local payload; a remote player without the property adds null. The
    /// recommendation is the top row only when every participant reported it and the local player
    /// has it. For example, with count 3 and a top row Count of 2, best is "—". Max and average
    /// appear only for such full rows.
    /// </summary>
    void Summarize(Room room)
    {
        string cloud = PhotonNetwork.CloudRegion;
        current = string.IsNullOrEmpty(cloud) || PhotonNetwork.OfflineMode ? "Вне сети" : cloud.ToUpperInvariant() + "   " + PhotonNetwork.GetPing() + " мс";
        List<string> tables = new List<string> { payload }; total = 1;
        if (room != null)
            foreach (Player player in room.Players.Values)
                if (!player.IsLocal && !player.IsInactive) { total++; tables.Add(player.CustomProperties[Key] as string); }
        Dictionary<string, int> mine = RegionScores.Parse(payload);
        List<RegionScores.Row> rows = RegionScores.Rank(tables.ToArray(), out count);
        best = rows.Count > 0 && rows[0].Count == count && mine.ContainsKey(rows[0].Code) ? rows[0].Code.ToUpperInvariant() : "—";
        lines.Clear();
        HashSet<string> seen = new HashSet<string>();
        foreach (RegionScores.Row item in rows)
        {
            int ping; mine.TryGetValue(item.Code, out ping); bool full = item.Count == count;
            lines.Add(item.Code.ToUpperInvariant() + "|" + Ms(ping) + "|" + (full ? Ms(item.Max) : "—") +
                      "|" + (full ? Ms((int)Math.Round(item.Sum / (double)item.Count)) : "—"));
            seen.Add(item.Code);
        }
        // Adds probed regions that appear in no row as all dashes, compared in lowercase because
        // payload codes are stored that way.
        foreach (Region item in probes) if (!seen.Contains(item.Code.ToLowerInvariant())) lines.Add(item.Code.ToUpperInvariant() + "|—|—|—");
    }
    void Fill(float x, float y, float w, float h, Color c) { GUI.color = c; GUI.DrawTexture(new Rect(x, y, w, h), white); GUI.color = Color.white; }
    void Label(float x, float y, float w, string value, int size, Color c)
    {
        // A new style is built on every call, so size and color never leak between labels.
        GUIStyle s = new GUIStyle(GUI.skin.label); s.normal.textColor = c; s.fontSize = size; s.font = font; s.richText = false; s.alignment = TextAnchor.MiddleLeft;
        GUI.Label(new Rect(x, y, w, 30), value, s);
    }
    void OnGUI()
    {
        // Stays hidden when closed and either in the lobby, where the toolbar shows, or outside an
        // online room; otherwise a compact strip is drawn.
        if (!open && (lobby || !PhotonNetwork.InRoom || PhotonNetwork.OfflineMode)) return;
        Matrix4x4 oldMatrix = GUI.matrix; Color oldColor = GUI.color; int oldDepth = GUI.depth;
        GUI.depth = -200;
        // At 1920x1080 the three terms are 3.76, 1.77 and 1.08, so the scale is 1.08; the layout
        // is 466 wide, placed 484*scale from the right edge.
        float scale = Mathf.Min(Screen.width / 510f, Screen.height / 610f, Mathf.Max(1, Screen.height / 1000f));
        GUI.matrix = Matrix4x4.TRS(new Vector3(Screen.width - 484 * scale, 16 * scale, 0), Quaternion.identity, Vector3.one * scale);
        if (!open)
        {
            Fill(226, 0, 240, 34, Navy);
            Label(236, 2, 225, "F7   /   " + current + "   ·   " + best, 16, Mint);
        }
        else
        {
            Fill(0, 0, 466, 576, Navy); Fill(0, 0, 466, 3, Mint);
            Label(18, 14, 290, "Регионы Photon", 23, Color.white);

            GUIStyle button = new GUIStyle(GUI.skin.button) { font = font, fontSize = 16 };
            if (GUI.Button(new Rect(311, 11, 138, 36), "Закрыть   F7", button)) Toggle();
            Label(18, 53, 204, "Сейчас", 16, Muted); Label(240, 53, 214, "Рекомендация", 16, Muted);
            Label(18, 81, 220, current, 21, Color.white); Label(240, 81, 200, best, 22, Mint);
            Label(18, 118, 430, "Участники с замерами   " + count + " / " + total + "     ·     " + status, 15, Muted);
            Fill(16, 157, 432, 1, Muted);
            string[] heads = { "Регион", "Я, мс", "Макс.", "Среднее" };
            for (int i = 0; i < 4; i++) Label(18 + 106 * i, 163, 105, heads[i], 15, Muted);
            // Content grows 32 units per row and never gets shorter than the 288-unit viewport.
            scroll = GUI.BeginScrollView(new Rect(12, 198, 446, 288), scroll, new Rect(0, 0, 420, Mathf.Max(288, lines.Count * 32)));
            for (int i = 0; i < lines.Count; i++)
            {
                // Highlights the row whose code matches the current recommendation.
                string[] cell = lines[i].Split('|'); bool top = cell[0] == best;
                if (top) Fill(0, i * 32, 422, 30, new Color(.07f, .25f, .26f));
                for (int c = 0; c < 4; c++) Label(6 + 106 * c, i * 32, 102, cell[c], 17, top ? Mint : Color.white);
            }
            GUI.EndScrollView();
            Label(18, 496, 430, "Выбираем минимальный максимум пинга.", 16, Muted);
            // Disables refresh while a fetch or ping is in flight, then restores the previous
            // enabled state.
            bool old = GUI.enabled; GUI.enabled = old && !working && lookup == null;
            if (GUI.Button(new Rect(18, 529, 207, 36), "Обновить пинг   F6", button)) Refresh();
            GUI.enabled = old;
            Label(235, 534, 220, "Без смены комнаты", 16, Muted);
        }
        // Restores the GUI state so later OnGUI drawing is unaffected.
        GUI.matrix = oldMatrix; GUI.color = oldColor; GUI.depth = oldDepth;
    }
}
