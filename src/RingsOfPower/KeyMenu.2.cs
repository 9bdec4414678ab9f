using System;
using System.Collections.Generic;
using BepInEx.Configuration;
using Jotunn.Managers;
using TMPro;
using UnityEngine;
using UnityEngine.UI;

namespace RingsOfPower
{
    /// <summary>
    /// Rebind menu for the ring keys. Rows are built once, and each row edits one config entry
    /// directly.
    /// </summary>
    internal static class KeyMenu
    {
        private const float Width = 620f;
        private const float RowHeight = 34f;

        private static GameObject s_panel;
        private static readonly List<Row> s_rows = new List<Row>();
        private static Row s_waiting;
        /// <summary>
        /// Frame on which the menu last opened or closed. Menu-key input on that same frame is
        /// ignored, so one press can't open and close it.
        /// </summary>
        private static int s_changedFrame = -1;
        private static KeyCode[] s_capturable;

        public static bool IsOpen
        {
            get { return s_panel != null && s_panel.activeSelf; }
        }

        public static void Toggle()
        {
            // A second toggle in the frame that already changed the menu would undo that change.
            if (s_changedFrame == Time.frameCount)
            {
                return;
            }
            if (IsOpen)
            {
                Close();
            }
            else
            {
                Open();
            }
        }

        private static void Open()
        {
            // Does nothing until Jotunn's GUI exists, so an early key press is simply lost.
            if (GUIManager.Instance == null || GUIManager.CustomGUIFront == null)
            {
                return;
            }
            try
            {
                // The panel is built on the first open and reused afterwards, so rows added later
                // never get a button.
                if (s_panel == null)
                {
                    Build();
                }
                // Reopening always starts with no key capture pending.
                s_waiting = null;
                Refresh();
                s_panel.SetActive(true);
                // Input stays blocked while the panel is open. Close releases it.
                GUIManager.BlockInput(true);
                s_changedFrame = Time.frameCount;
            }
            catch (Exception e)
            {
                RingsPlugin.Log.LogError("The ring menu could not be opened: " + e);
            }
        }

        private static void Close()
        {
            s_waiting = null;
            if (s_panel != null)
            {
                s_panel.SetActive(false);
            }
            GUIManager.BlockInput(false);
            s_changedFrame = Time.frameCount;
        }

        private static void Rows()
        {
            // Rows appear on screen in the order they are added here, top to bottom.
            s_rows.Clear();
            Add("Ring menu", Settings.MenuKey);
            Add("Single ring: its power (Force, Time, Storms, Light)", Settings.RingPowerKey);
            Add("Ring of Storms: weather back to the game", Settings.RingPowerAltKey);
            Add("Speed: dash", Settings.DashKey);
            Add("Speed: slam (in the air, looking down)", Settings.SlamKey);
            Add("Eternal Ring: Force", Settings.EternalForceKey);
            Add("Eternal Ring: Time on / off", Settings.EternalTimeKey);
            Add("Eternal Ring: storm / clear sky", Settings.EternalStormsKey);
            Add("Eternal Ring: weather back to the game", Settings.EternalWeatherKey);
            Add("Eternal Ring: day / night", Settings.EternalLightKey);
            Add("Eternal Ring: lightning", Settings.EternalLightningKey);
            Add("Eternal Ring: meteor", Settings.EternalFireballKey);
        }

        private static void Build()
        {
            Rows();
            // The 130 covers the title, hint and Close button, plus 34 per row. For 12 rows the
            // height is 130 + 12 * 34 = 538.
            float height = 130f + s_rows.Count * RowHeight;
            Transform parent = GUIManager.CustomGUIFront.transform;
            s_panel = GUIManager.Instance.CreateWoodpanel(parent,
                new Vector2(0.5f, 0.5f), new Vector2(0.5f, 0.5f), Vector2.zero, Width, height, false);
            s_panel.name = "RoP_KeyMenu";
            Transform p = s_panel.transform;
            Text(p, "Rings of Power: keys", new Vector2(0f, height / 2f - 32f), 26,
                GUIManager.Instance.ValheimOrange, 580f);
            Text(p, "Click a key, then press the new one. Backspace: no key.",
                new Vector2(0f, height / 2f - 62f), 15, Color.white, 580f);

            // The first row sits 100 below the top edge. With height 538, rows run from y = 169
            // down to 169 - 11 * 34 = -205, and Close sits at -239.
            float first = height / 2f - 100f;
            for (int i = 0; i < s_rows.Count; i++)
            {
                Row row = s_rows[i];
                float y = first - i * RowHeight;
                Text label = Text(p, row.Label,
                    new Vector2(-95f, y), 16, Color.white, 380f).GetComponent<Text>();
                if (label != null)
                {
                    label.alignment = TextAnchor.MiddleLeft;
                }
                GameObject button = GUIManager.Instance.CreateButton("",
                    p, new Vector2(0.5f, 0.5f), new Vector2(0.5f, 0.5f), new Vector2(200f, y), 170f, 28f);
                Row captured = row;
                button.GetComponent<Button>().onClick.AddListener(delegate { Click(captured); });
                row.Button = button;
            }
            GameObject close = GUIManager.Instance.CreateButton("Close",
                p, new Vector2(0.5f, 0.5f), new Vector2(0.5f, 0.5f),
                new Vector2(0f, -height / 2f + 30f), 140f, 32f);
            close.GetComponent<Button>().onClick.AddListener(Close);
            // Built hidden. Open refreshes the labels before showing the panel.
            s_panel.SetActive(false);
        }

        private static GameObject Text(Transform parent, string text, Vector2 at, int size, Color colour, float width)
        {
            return GUIManager.Instance.CreateText(text, parent,
                new Vector2(0.5f, 0.5f), new Vector2(0.5f, 0.5f), at,
                GUIManager.Instance.AveriaSerifBold, size, colour, true, Color.black, width, 30f, false);
        }

        private static void Click(Row row)
        {
            // Clicking the row that is waiting cancels the capture. Clicking another row moves the
            // capture to that row.
            s_waiting = ReferenceEquals(s_waiting, row) ? null : row;
            Refresh();
        }

        private static void Refresh()
        {
            foreach (Row row in s_rows)
            {
                if (row.Button == null)
                {
                    continue;
                }
                // An entry with no main key shows "(none)" rather than an empty label.
                string shown = ReferenceEquals(row, s_waiting) ? "press a key..." :
                    row.Entry.Value.MainKey == KeyCode.None ? "(none)" : row.Entry.Value.ToString();
                SetText(row.Button, shown);
            }
        }

        private static void SetText(GameObject button, string text)
        {
            // The button's text may be legacy UI or TextMeshPro, so both are tried, including
            // inactive children. Legacy wins if both exist.
            Text legacy = button.GetComponentInChildren<Text>(true);
            if (legacy != null)
            {
                legacy.text = text;
                return;
            }
            TMP_Text tmp = button.GetComponentInChildren<TMP_Text>(true);
            if (tmp != null)
            {
                tmp.text = text;
            }
        }

        public static void Update()
        {
            if (!IsOpen)
            {
                return;
            }
            if (s_panel == null)
            {
                s_waiting = null;
                return;
            }
            // With no capture pending, only the menu key does anything here. The frame check stops
            // the opening press from closing the menu again.
            if (s_waiting == null)
            {
                KeyboardShortcut menu = Settings.MenuKey.Value;
                if (menu.MainKey != KeyCode.None && Controls.WentDown(menu.MainKey) &&
                    s_changedFrame != Time.frameCount)
                {
                    Close();
                }
                return;
            }
            // Only the first capturable key that went down this frame is taken. Backspace clears
            // the binding instead of binding itself.
            foreach (KeyCode key in Capturable())
            {
                if (!Controls.WentDown(key))
                {
                    continue;
                }
                if (key == KeyCode.Backspace)
                {
                    s_waiting.Entry.Value = KeyboardShortcut.Empty;
                }
                else
                {
                    // Modifiers held at that moment become part of the shortcut. They are excluded
                    // from Capturable, so they never become the main key.
                    List<KeyCode> held = new List<KeyCode>(Controls.HeldModifiers());
                    s_waiting.Entry.Value = new KeyboardShortcut(key, held.ToArray());
                }
                RingsPlugin.Log.LogInfo("Key for '" + s_waiting.Label + "' set to " + s_waiting.Entry.Value + ".");
                s_waiting = null;
                Refresh();
                return;
            }
        }

        private static KeyCode[] Capturable()
        {
            if (s_capturable != null)
            {
                return s_capturable;
            }
            var all = new List<KeyCode>();
            foreach (KeyCode code in Enum.GetValues(typeof(KeyCode)))
            {
                // Left and right mouse buttons are skipped so clicks on the menu aren't taken as
                // keys. Escape, every code from JoystickButton0 up, and modifier keys are skipped
                // too.
                if (code == KeyCode.None || code == KeyCode.Mouse0 || code == KeyCode.Mouse1 ||
                    code == KeyCode.Escape || code >= KeyCode.JoystickButton0 ||
                    code == KeyCode.LeftShift || code == KeyCode.RightShift ||
                    code == KeyCode.LeftControl || code == KeyCode.RightControl ||
                    code == KeyCode.LeftAlt || code == KeyCode.RightAlt ||
                    code == KeyCode.LeftCommand || code == KeyCode.RightCommand ||
                    code == KeyCode.LeftWindows || code == KeyCode.RightWindows ||
                    code == KeyCode.AltGr)
                {
                    continue;
                }
                // KeyCode has several names for some values. Duplicates are dropped so each code
                // is polled once per frame.
                if (!all.Contains(code))
                {
                    all.Add(code);
                }
            }
            // Built on first use and cached for the rest of the session.
            return s_capturable = all.ToArray();
        }

        private sealed class Row
        {
            public string Label = "";
            public ConfigEntry<KeyboardShortcut> Entry;
            public GameObject Button;
        }

        internal static void Add(string label, ConfigEntry<KeyboardShortcut> entry)
        {
            s_rows.Add(new Row { Label = label, Entry = entry });
        }
    }
}
