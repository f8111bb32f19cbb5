/*
 * Measures how long each online-play region takes to answer and lets the lobby host move the
 * private room to a chosen region. BindRegion stores the saved region choice and patches two
 * methods: the first patch notes when a private-host connection is requested, and the second swaps
 * in a copy of the connection settings pinned to the chosen region when a connection starts soon
 * after. The panel code builds the region table from the lines and probes lists that Plugin.cs
 * fills. The rehost steps check that nothing changed since the prompt opened, then restart the
 * network and host a new room in a coroutine while the rehosting flag pauses Update.
 */
using BepInEx;
using BepInEx.Bootstrap;
using BepInEx.Configuration;
using HarmonyLib;
using Photon.Pun;
using Photon.Realtime;
using ExitGames.Client.Photon;
using System;
using System.Collections;
using System.Collections.Generic;
using System.Reflection;
using UnityEngine;
using UnityEngine.UI;
namespace Ixderix.Mods {
    public partial class RegionSelector {
        /// <summary>
        /// Set in BindRegion and cleared in OnDestroy, so the static Harmony callbacks reach this
        /// instance's state and do nothing once the plugin is gone.
        /// </summary>
        static RegionSelector active;
        /// <summary>
        /// Holds a region code, or "" for automatic. Only values that pass ValidCode are ever
        /// applied to a connection, so "" never pins a region.
        /// </summary>
        ConfigEntry<string> preference;
        Harmony hooks;
        /// <summary>
        /// The last frame on which a connection start still counts as a private-host request, or -1
        /// when none is pending.
        /// </summary>
        int hostUntil = -1;
        /// <summary>
        /// Runs from Awake before any UI exists, so both patches are in place before the player can
        /// host.
        /// </summary>
        void BindRegion() {
            preference = Config.Bind("Connection", "PreferredRegion", "", "Region for the next new private host connection. Empty uses the game default.");
            active = this;
            hooks = new Harmony("ixderix.rounds.regionselector.connection");
            Type handler = AccessTools.TypeByName("NetworkConnectionHandler");
            // The prefix sees every queued connection action and records whether it is a
            // private-host one.
            hooks.Patch(AccessTools.Method(handler, "DoActionWhenConnected"), prefix: new HarmonyMethod(typeof(RegionSelector), "TrackConnection"));
            // A prefix with a ref parameter, so RouteHost can replace the AppSettings argument
            // before Photon reads it.
            hooks.Patch(AccessTools.Method(typeof(PhotonNetwork), "ConnectUsingSettings", new[] { typeof(AppSettings), typeof(bool) }), new HarmonyMethod(typeof(RegionSelector), "RouteHost"));
        }
        static void TrackConnection(Action action) {
            if (!active) return;
            // Only a delegate whose method name begins with "<HostPrivate" counts as a
            // private-host request; a null action clears the window.
            bool host = action != null && action.Method.Name.StartsWith("<HostPrivate", StringComparison.Ordinal);
            // Opens a five-frame window only if Photon is not already connected. For example, a
            // request on frame 100 sets 105, so a connect on frame 103 is rerouted and one on
            // frame 106 is not.
            active.hostUntil = host && !PhotonNetwork.IsConnectedAndReady ? Time.frameCount + 5 : -1;
        }
        static void RouteHost(ref AppSettings appSettings) {
            // Nothing happens outside the window. Resetting hostUntil right after makes each
            // request reroute at most one connection.
            if (!active || active.hostUntil < Time.frameCount) return;
            active.hostUntil = -1;
            appSettings = active.HostSettings(appSettings, !PhotonNetwork.InRoom);
        }
        AppSettings HostSettings(AppSettings settings, bool hosting) {
            // If no valid preference is set, the settings pass through unchanged and the game
            // picks its own region.
            if (!hosting || settings == null || !ValidCode(preference.Value)) return settings;
            // The preference goes on a fresh copy, so the settings object the caller passed in
            // keeps its own FixedRegion.
            AppSettings copy = new AppSettings();
            settings.CopyTo(copy);
            copy.FixedRegion = preference.Value;
            return copy;
        }
        static bool ValidCode(string code) {
            // Accepts 1 to 20 characters of lowercase letters, digits and '-'. "eu" passes, while
            // "EU" and "" fail, so automatic mode and unnormalised codes never reach FixedRegion.
            if (string.IsNullOrEmpty(code) || code.Length > 20) return false;
            foreach (char value in code)
                if ((value < 'a' || value > 'z') && (value < '0' || value > '9') && value != '-') return false;
            return true;
        }
    }
    public partial class RegionSelector {
        /// <summary>
        /// Builds a button anchored by its right and top offsets. A button titled "Row" gets no
        /// caption, because DrawRows adds four cells and reads them back by child index 0 to 3, and
        /// an extra first child would shift every column.
        /// </summary>
        Button Control(Transform parent, string title, float right, float top, float w, float h, UnityEngine.Events.UnityAction click) {
            RectTransform rect = Box(parent, title, right, top, w, h);
            Image image = rect.gameObject.AddComponent<Image>();
            image.color = Slate;
            Button control = rect.gameObject.AddComponent<Button>();
            control.targetGraphic = image;
            control.navigation = new Navigation { mode = Navigation.Mode.None };
            ColorBlock colors = control.colors;
            colors.normalColor = new Color(.78f, .81f, .86f);
            colors.highlightedColor = Color.white; colors.pressedColor = new Color(.5f, .7f, .8f); colors.fadeDuration = .05f;
            control.colors = colors;
            control.onClick.AddListener(click);
            if (title != "Row") Caption(Box(rect, "Text", 0, 0, w, h), title, 17, Color.white);
            return control;
        }
        Text Line(Transform parent, float x, float y, float width, string title, int size, Color color) {
            // Converts a left offset into the right offset that Box expects, using the 480-wide
            // dialog. With x 20 and width 285, the right offset is 175.
            Text text = Caption(Box(parent, "Label", 480 - x - width, y, width, 32), title, size, color);
            text.alignment = TextAnchor.MiddleLeft; return text;
        }
        void CreatePanel() {
            // Creates the panel once and keeps it across scene loads. Sorting order 32000 puts it
            // above the toolbar canvas at 31000.
            panel = new GameObject("RegionSelectorPanel", typeof(RectTransform), typeof(Canvas), typeof(CanvasScaler), typeof(GraphicRaycaster));
            UnityEngine.Object.DontDestroyOnLoad(panel);
            Canvas canvas = panel.GetComponent<Canvas>(); canvas.renderMode = RenderMode.ScreenSpaceOverlay; canvas.sortingOrder = 32000;
            CanvasScaler scale = panel.GetComponent<CanvasScaler>(); scale.uiScaleMode = CanvasScaler.ScaleMode.ScaleWithScreenSize;
            scale.referenceResolution = new Vector2(1140, 770); scale.screenMatchMode = CanvasScaler.ScreenMatchMode.Expand;
            RectTransform dialog = Box(panel.transform, "Regions", 18, 16, 480, 692);
            dialog.gameObject.AddComponent<Image>().color = Navy;
            Line(dialog, 20, 15, 285, "Регионы Photon", 24, Color.white).fontStyle = FontStyle.Bold;
            Control(dialog, "Закрыть   F7", 18, 12, 140, 40, Toggle);
            Line(dialog, 20, 60, 205, "Сейчас", 16, Muted); Line(dialog, 247, 60, 215, "Рекомендация", 16, Muted);
            connection = Line(dialog, 20, 89, 220, "", 21, Color.white);
            recommended = Line(dialog, 247, 89, 215, "", 21, Mint);
            detail = Line(dialog, 20, 126, 444, "", 16, Muted);
            string[] headings = { "Регион", "Я, мс", "Макс.", "Среднее" };
            // Places the four column headings 109 units apart from x 28, in line with the row
            // cells that DrawRows places at right offsets 334 − 109·j.
            for (int i = 0; i < 4; i++) Line(dialog, 28 + 109 * i, 164, 103, headings[i], 16, Muted);
            RectTransform frame = Box(dialog, "Viewport", 18, 201, 444, 350);
            frame.gameObject.AddComponent<Image>().color = new Color(.06f, .11f, .18f);
            frame.gameObject.AddComponent<RectMask2D>();
            list = Box(frame, "Content", 0, 0, 444, 350);
            // The content rect is the scrolled child. DrawRows grows its height as rows are added,
            // and the RectMask2D clips rows beyond the 350-unit view.
            ScrollRect scroll = frame.gameObject.AddComponent<ScrollRect>();
            scroll.content = list; scroll.viewport = frame; scroll.horizontal = false; scroll.movementType = ScrollRect.MovementType.Clamped; scroll.scrollSensitivity = 42;
            selection = Line(dialog, 20, 560, 445, "", 18, Mint);
            guidance = Line(dialog, 20, 591, 445, "", 16, Muted);
            // Choosing "" selects automatic mode.
            Control(dialog, "Авто", 380, 633, 82, 42, () => Choose(""));
            changeButton = Control(dialog, "Сменить регион", 195, 633, 176, 42, AskRehost);
            updateButton = Control(dialog, "Обновить пинг   F6", 18, 633, 168, 42, Refresh);
            // The confirmation layer is the same size as the dialog and is added after the
            // dialog's other children, so it draws over them and blocks them while it is shown.
            RectTransform prompt = Box(dialog, "RehostConfirmation", 0, 0, 480, 692);
            confirm = prompt.gameObject; confirm.AddComponent<Image>().color = Navy;
            this.prompt = Line(prompt, 20, 202, 440, "", 22, Color.white);
            Line(prompt, 20, 260, 440, "Ты покинешь эту комнату и создашь новую.", 17, Muted);
            Line(prompt, 20, 299, 440, "Друзей нужно будет пригласить заново.", 17, Muted);
            Control(prompt, "Отмена", 251, 375, 207, 48, () => confirm.SetActive(false));
            Control(prompt, "Пересоздать", 20, 375, 218, 48, ConfirmRehost);
            confirm.SetActive(false);
        }
        void Choose(string code) {
            // Writes the choice to the config entry at once, so it is used by the next
            // private-host connection even without a rehost.
            preference.Value = code; Logger.LogInfo("Private host preference: " + (code == "" ? "auto" : code)); DrawRows();
        }
        void SyncPanel() {
            // Closing also hides any open confirmation, so the prompt cannot reappear the next
            // time the panel opens.
            if (!open) {
                if (confirm) confirm.SetActive(false);
                if (panel && panel.activeSelf) panel.SetActive(false);
                return;
            }
            if (panel && panel.activeSelf) return;
            // The panel is built only the first time it is opened.
            if (!panel) CreatePanel();
            panel.SetActive(true); DrawRows();
        }
        void DrawRows() {
            if (!panel || !open) return;
            connection.text = current; recommended.text = best;
            detail.text = "Замеры игроков: " + count + " / " + total + "     ·     " + status;
            selection.text = "Выбрано: " + (preference.Value == "" ? "Авто" : preference.Value.ToUpperInvariant());
            UpdateAction(lobby && PhotonNetwork.InRoom, PhotonNetwork.IsMasterClient, PhotonNetwork.CloudRegion);
            // Refresh is disabled while a region-list lookup or a ping round is running, which
            // matches the guard at the start of Request.
            updateButton.interactable = !working && lookup == null;
            // Each row takes 44 units. The content never gets shorter than the view, so 10 rows
            // give 440 and scrolling starts only past 8 rows.
            list.sizeDelta = new Vector2(444, Mathf.Max(350, lines.Count * 44));
            // Local results, used below only to decide whether a row can be clicked.
            var ranked = RegionScores.Parse(payload);
            for (int i = 0; i < lines.Count; i++) {
                // Rows are pooled: a new button is created only when the list is longer than ever
                // before, and extra buttons are hidden further down.
                if (i == rows.Count) {
                    int index = i;
                    // The index is copied so each listener keeps its own row. The code is read
                    // from lines when the row is clicked, so a reused row always selects the code
                    // it currently shows.
                    Button row = Control(list, "Row", 0, 44 * i, 444, 41, () => { if (index < lines.Count) Choose(lines[index].Split('|')[0].ToLowerInvariant()); });
                    for (int j = 0; j < 4; j++) {
                        // Cell j = 0 sits at right offset 334, the leftmost column, and j = 3 at
                        // 7. The later loop relies on this child order.
                        Text cell = Caption(Box(row.transform, "Cell", 334 - j * 109, 4, 100, 32), "", 18, Color.white);
                        cell.alignment = TextAnchor.MiddleLeft;
                    }
                    rows.Add(row);
                }
                string[] text = lines[i].Split('|');
                Button b = rows[i];
                b.gameObject.SetActive(true);
                string key = text[0].ToLowerInvariant();
                bool selected = preference.Value == key;
                // A row can be clicked only if its code is valid and this client either measured
                // it or had it in the last probe list; rows that only remote players reported stay
                // disabled.
                b.interactable = ValidCode(key) && (ranked.ContainsKey(key) || probes.Exists(r => r.Code.Equals(key, StringComparison.OrdinalIgnoreCase)));
                b.image.color = selected ? new Color(.06f, .49f, .44f) : Slate;
                for (int j = 0; j < 4; j++) {
                    Text label = b.transform.GetChild(j).GetComponent<Text>();
                    label.text = text[j] + (selected && j == 0 ? "  •" : "");
                    // Both text[0] and best are upper case, so the recommended row is tinted
                    // unless it is the selected one, which keeps white text on its green
                    // background.
                    label.color = text[0] == best && !selected ? Mint : Color.white;
                }
            }
            // Hides pooled rows left over from a longer list.
            for (int i = lines.Count; i < rows.Count; i++) rows[i].gameObject.SetActive(false);
        }
        void UpdateAction(bool inLobby, bool master, string currentCode) {
            bool same = string.Equals(preference.Value, RegionCode(currentCode), StringComparison.OrdinalIgnoreCase);
            // Rehosting needs this client in the lobby as master, a valid preference that differs
            // from the current region, and no rehost already running.
            changeButton.interactable = inLobby && master && !same && ValidCode(preference.Value) && !rehosting;
            // Checks run in order of priority: outside the lobby, not the host, automatic mode,
            // already in the region, then ready to rehost.
            guidance.text = !inLobby ? "Выбор сохранён для новой комнаты." : !master ? "Сменить регион этой комнаты может только хост." : preference.Value == "" ? "Выбери регион в списке. Авто — для новых комнат." : same ? "Ты уже в выбранном регионе." : "Для смены региона нужно пересоздать комнату.";
        }
    }
    public partial class RegionSelector {
        bool rehosting;
        /// <summary>
        /// The region code captured when the prompt opened. ConfirmRehost acts only if the
        /// preference still equals it.
        /// </summary>
        string requested;
        /// <summary>
        /// Time until which OnGUI shows the notice banner.
        /// </summary>
        float noticeUntil;
        /// <summary>
        /// The room present when the prompt opened, so a confirmation is rejected if the room
        /// changed in the meantime.
        /// </summary>
        Room original;
        void AskRehost() {
            // Uses the button's own enabled state, which UpdateAction sets, as the precondition.
            if (!changeButton.interactable) return;
            original = PhotonNetwork.CurrentRoom; requested = preference.Value;
            prompt.text = "Создать новую комнату в " + requested.ToUpperInvariant() + "?";
            confirm.SetActive(true);
        }
        void Notify(string message) {
            notice = message; noticeUntil = Time.unscaledTime + 6; Logger.LogInfo(message);
        }
        void ConfirmRehost() {
            confirm.SetActive(false);
            // Every condition shown in the prompt is checked again, because the lobby, host role,
            // room or preference may have changed while the confirmation was open.
            if (rehosting || !LobbyVisible() || !PhotonNetwork.IsMasterClient || original == null || original != PhotonNetwork.CurrentRoom || requested != preference.Value || !ValidCode(requested) || PhotonNetwork.OfflineMode || !NetworkConnectionHandler.instance) {
                Notify("Смена отменена. Проверь лобби и права хоста."); return;
            }
            // handler is the static instance field of the lobby's private room type, so its
            // declaring type is that type.
            Type handlerType = handler.DeclaringType;
            MethodInfo start = AccessTools.Method(handlerType, "Open");
            // Looks up the hosting extension method by name in the same assembly. If either method
            // is not found, the rehost is abandoned before anything is torn down.
            Type extensionsType = handlerType.Assembly.GetType("RWF.NetworkConnectionHandlerExtensions");
            MethodInfo host = extensionsType == null ? null : AccessTools.Method(extensionsType, "HostPrivate");
            if (start == null || host == null) { Notify("Версия RoundsWithFriends не поддерживается."); return; }
            StartCoroutine(Rehost(start, host));
        }
        IEnumerator Rehost(MethodInfo start, MethodInfo host) {
            // Setting rehosting stops Update from running, and the panel and toolbar are hidden
            // during the restart.
            rehosting = true; open = false; SetLobbyVisible(false);
            NetworkConnectionHandler oldHandler = NetworkConnectionHandler.instance;
            float destroyDeadline = Time.unscaledTime + 35;
            try {
                notice = "Выходим из старой комнаты…"; oldHandler.NetworkRestart();
                // Waits until a new connection handler has replaced the old one, the lobby handler
                // exists again and Photon has disconnected. After 35 seconds it gives up and keeps
                // the saved choice.
                while (NetworkConnectionHandler.instance == oldHandler || !NetworkConnectionHandler.instance || !(handler.GetValue(null) as Component) || PhotonNetwork.IsConnected) {
                    if (Time.unscaledTime > destroyDeadline) { Notify("Открой лобби заново. Выбор региона сохранён."); yield break; }
                    yield return null;
                }
                // Waits 15 more frames before touching the rebuilt lobby objects.
                for (int i = 0; i < 15; i++) yield return null;
                Component ready = handler.GetValue(null) as Component;
                // Checks again after the wait, because the connection may have been restarted from
                // elsewhere.
                if (!ready || !NetworkConnectionHandler.instance || PhotonNetwork.IsConnected) { Notify("Подключение изменилось. Открой лобби вручную."); yield break; }
                notice = "Создаём комнату в " + requested.ToUpperInvariant() + "…";
                start.Invoke(ready, null);
                // Once hosting starts, placing the room in the requested region is left to the
                // connection patches, and the region is only checked after the room exists.
                host.Invoke(null, new object[] { NetworkConnectionHandler.instance });
                float deadline = Time.unscaledTime + 30;
                // Waits up to 30 seconds for the new room.
                while (!PhotonNetwork.InRoom) {
                    if (Time.unscaledTime > deadline) { Notify("Комната не создана. Проверь подключение в F7."); yield break; }
                    yield return null;
                }
                // Compares the region actually joined with the requested one and reports a match
                // or a mismatch.
                Notify(string.Equals(RegionCode(PhotonNetwork.CloudRegion), requested, StringComparison.OrdinalIgnoreCase) ? "Регион изменён. Пригласи друзей в новую комнату." : "Регион не совпал. Проверь текущий сервер в F7.");
            } finally {
                // Runs after success, after each early exit and after an exception, so rehosting
                // is always cleared and Update resumes.
                original = null; rehosting = false;
            }
        }
        void OnGUI() {
            // During a rehost the current notice shows without a time limit; otherwise a notice
            // shows for six seconds after Notify.
            if (rehosting || Time.unscaledTime < noticeUntil) {
                GUI.Box(new Rect(Screen.width - 485, 16, 469, 46), notice, new GUIStyle(GUI.skin.box) { font = font, fontSize = 16, alignment = TextAnchor.MiddleCenter });
                return;
            }
            // The compact status line appears only in an online room when neither the panel nor
            // the lobby toolbar is visible.
            if (open || lobby || !PhotonNetwork.InRoom || PhotonNetwork.OfflineMode) return;
            GUIStyle style = new GUIStyle(GUI.skin.box) { font = font, fontSize = 16, alignment = TextAnchor.MiddleCenter };
            GUI.Box(new Rect(Screen.width - 255, 16, 239, 34), "F7   /   " + current + "   ·   " + best, style);
        }
    }
}
