/*
 * Builds and runs an in-game panel that lists every ring key binding, each with a button that
 * captures a new key. Open builds the panel once through Jotunn's GUIManager, and Refresh fills
 * the button labels from the config entries. Update must be called each frame: it closes the panel
 * on the menu key, or, while a row is waiting, writes the first key pressed straight into that
 * row's ConfigEntry. s_waiting is the one row being rebound. s_changedFrame holds the frame of the
 * last open or close, so one key press is not acted on twice.
 */
using System;
using System.Collections.Generic;
using BepInEx.Configuration;
using Jotunn.Managers;
using TMPro;
using UnityEngine;
using UnityEngine.UI;

namespace RingsOfPower
{
    // Every ring binding on one list.
    //
    // A change goes through the same config entry the file uses, so it takes
    // effect at once and is written out by BepInEx.

    internal static partial class KeyMenu
    {
        /// <summary>
        /// Panel width. Label and button x positions are fixed offsets from the panel centre.
        /// </summary>
        private const float Width = 620f;
        private const float RowHeight = 34f;

        /// <summary>
        /// Built lazily on the first Open and reused after that. It compares equal to null again if
        /// Unity destroys it along with its parent GUI.
        /// </summary>
        private static GameObject s_panel;
        private static readonly List<Row> s_rows = new List<Row>();
        /// <summary>
        /// The row whose button was clicked and that now waits for a key, or null when none is
        /// waiting.
        /// </summary>
        private static Row s_waiting;
        /// <summary>
        /// Frame of the last Open or Close. At -1 it matches no frame, so the first Toggle is never
        /// blocked.
        /// </summary>
        private static int s_changedFrame = -1;

        /// <summary>
        /// False when the panel was never built or has been destroyed, since a destroyed Unity
        /// object compares equal to null.
        /// </summary>
        public static bool IsOpen => s_panel != null && s_panel.activeSelf;

        public static void Toggle()
        {
            // Closing on the same frame the game reads the key would open the
            // hud menu behind this one.
            if (s_changedFrame == Time.frameCount) return;
            if (IsOpen) Close(); else Open();
        }

        private static void Open()
        {
            // Without Jotunn's GUI manager or its front canvas, Open does nothing.
            if (GUIManager.Instance == null || GUIManager.CustomGUIFront == null) return;
            try
            {
                if (s_panel == null) Build();
                // Drops any capture left over from an earlier opening.
                s_waiting = null;
                Refresh();
                s_panel.SetActive(true);
                // Stops the game from handling input while the panel is up. Close lifts the block.
                GUIManager.BlockInput(true);
                // Recording the frame makes Update ignore the menu key on the frame that opened
                // the panel, so the panel does not close at once.
                s_changedFrame = Time.frameCount;
            }
            catch (Exception e) { RingsPlugin.Log.LogError($"The ring menu could not be opened: {e}"); }
        }

        private static void Close()
        {
            s_waiting = null;
            if (s_panel != null) s_panel.SetActive(false);
            // Called even when the panel is missing, so a block set by Open is always lifted.
            GUIManager.BlockInput(false);
            s_changedFrame = Time.frameCount;
        }

        // One row per key, in the order the rings appear in elsewhere.

        internal static void AddRow(string label, ConfigEntry<KeyboardShortcut> entry)
        {
            // Appends without checking for duplicates. Rows clears the list first, so a rebuild
            // lists each entry once.
            s_rows.Add(new Row { Label = label, Entry = entry });
        }

        private static void Rows()
        {
            s_rows.Clear();
            AddRow("Ring menu",                  Settings.MenuKey);
            AddRow("Single ring: its power",     Settings.RingPowerKey);
            AddRow("Ring of Storms: weather back to the game", Settings.RingPowerAltKey);
            AddRow("Speed: dash",        Settings.DashKey);
            AddRow("Speed: slam (in the air, looking down)", Settings.SlamKey);

            AddRow("Eternal Ring: lightning",    Settings.EternalLightningKey);
            AddRow("Eternal Ring: meteor",       Settings.EternalFireballKey);
            AddRow("Eternal Ring: Time (slow enemies) on / off",       Settings.EternalTimeKey);
            AddRow("Eternal Ring: Perception (slow the world) on / off",   Settings.EternalPerceptionKey);
            AddRow("Eternal Ring: invisible / seen", Settings.EternalInvisibilityKey);
            AddRow("Eternal Ring: fly / land",        Settings.EternalFlightKey);
            AddRow("Eternal Ring: Force",         Settings.EternalForceKey);
            AddRow("Eternal Ring: Gravity on / off",         Settings.EternalGravityKey);
            AddRow("Eternal Ring: Stillness (stop time) on / off",   Settings.EternalStillnessKey);
            AddRow("Eternal Ring: day / night",  Settings.EternalLightKey);
            AddRow("Eternal Ring: storm / clear sky", Settings.EternalStormsKey);
            AddRow("Eternal Ring: weather back to the game",  Settings.EternalWeatherKey);
        }
        
        private static void Build()
        {
            Rows();
            // Height is 130 for the title, hint and Close button, plus 34 per row. With the 17
            // rows listed above that is 130 + 578 = 708.
            float height = 130f + s_rows.Count * RowHeight;

            Transform top = GUIManager.CustomGUIFront.transform;
            s_panel = GUIManager.Instance.CreateWoodpanel(top,
                anchorMin: new Vector2(0.5f, 0.5f), anchorMax: new Vector2(0.5f, 0.5f), position: Vector2.zero,
                width: Width, height: height, draggable: false);
            s_panel.name = "RoP_KeyMenu";
            Transform p = s_panel.transform;

            // Positions are measured from the panel centre, so height / 2 is the top edge. The
            // title sits 32 below it and the hint 62 below it.
            Text(p, "Rings of Power: keys", new Vector2(0f, height / 2f - 32f), 26, GUIManager.Instance.ValheimOrange, 580f);
            Text(p, "Click a key, then press the new one. Backspace: no key.", new Vector2(0f, height / 2f - 62f), 15, Color.white, 580f);

            // The first row sits 100 below the top, and each later row RowHeight lower. With
            // height 708, row 0 is at y 254 and row 16 at 254 − 544 = −290, above the Close button
            // at −324.
            float firstRow = height / 2f - 100f;
            for (int i = 0; i < s_rows.Count; i++)
            {
                Row row = s_rows[i];
                float y = firstRow - i * RowHeight;
                // If the created object has no legacy Text component, label is null and the
                // default alignment stays.
                Text label = Text(p, row.Label, new Vector2(-95f, y), 16, Color.white, 380f).GetComponent<Text>();
                if (label != null) label.alignment = TextAnchor.MiddleLeft;
                GameObject b = GUIManager.Instance.CreateButton("", p,
                    anchorMin: new Vector2(0.5f, 0.5f), anchorMax: new Vector2(0.5f, 0.5f),
                    position: new Vector2(200f, y), width: 170f, height: 28f);
                // Each listener keeps the row of its own iteration.
                Row captured = row;
                b.GetComponent<Button>().onClick.AddListener(() => Click(captured));
                row.Button = b;
            }
            GameObject close = GUIManager.Instance.CreateButton("Close", p,
                anchorMin: new Vector2(0.5f, 0.5f), anchorMax: new Vector2(0.5f, 0.5f),
                position: new Vector2(0f, -height / 2f + 30f), width: 140f, height: 32f);
            close.GetComponent<Button>().onClick.AddListener(Close);
            // Built hidden. Open shows it only after Refresh has set the labels.
            s_panel.SetActive(false);
        }


        private static GameObject Text(Transform parent, string text, Vector2 at, int size, Color colour, float width)
        {
            return GUIManager.Instance.CreateText(text, parent,
                anchorMin: new Vector2(0.5f, 0.5f), anchorMax: new Vector2(0.5f, 0.5f), position: at,
                font: GUIManager.Instance.AveriaSerifBold, fontSize: size, color: colour,
                outline: true, outlineColor: Color.black, width: width, height: 30f, addContentSizeFitter: false);
        }

        private static void Click(Row row)
        {
            // Clicking the same row again leaves things as they were.
            s_waiting = s_waiting == row ? null : row;
            Refresh();
        }

        private static void Refresh()
        {
            foreach (Row row in s_rows)
            {
                if (row.Button == null) continue;
                // A shortcut whose main key is None shows as (none). That includes the empty
                // shortcut that Backspace stores.
                string text = row == s_waiting ? "press a key..."
                    : row.Entry.Value.MainKey == KeyCode.None ? "(none)" : row.Entry.Value.ToString();

                SetText(row.Button, text);
            }
        }

        // The manager's buttons take either kind of label; this keeps the same kind they built.

        private static void SetText(GameObject button, string text)
        {
            // Searches inactive children too. If both kinds of label exist, the legacy Text is the
            // one set.
            Text legacy = button.GetComponentInChildren<Text>(true);
            if (legacy != null) { legacy.text = text; return; }
            TMP_Text tmp = button.GetComponentInChildren<TMP_Text>(true);
            if (tmp != null) tmp.text = text;
        }

        public static void Update()
        {
            // The panel can go with the GUI it hangs on, while IsOpen already reads false: a
            // destroyed panel still holds its reference, and Close lifts the block that Open set.
            if (!ReferenceEquals(s_panel, null) && s_panel == null) { Close(); s_panel = null; return; }
            if (!IsOpen) return;

            if (s_waiting == null)
            {
                // The key that opened the menu closes it too, unless it is being
                // used here for something else.
                KeyboardShortcut menu = Settings.MenuKey.Value;
                // The frame check skips the press that opened the menu. The key only closes the
                // menu when no row waits, so pressing it during a capture binds it instead.
                if (menu.MainKey != KeyCode.None && Controls.WentDown(menu.MainKey) && s_changedFrame != Time.frameCount) Close();
                return;
            }

            // One key per press, read as Unity calls it: the rings bind through
            // KeyboardShortcut, which does not split the number row from the
            // keypad, so neither do we.

            foreach (KeyCode key in Capturable())
            {
                // Keys are tried in enum order. The first one that went down this frame wins, and
                // break stops any other from overwriting it.
                if (!Controls.WentDown(key)) continue;
                // Backspace clears the binding instead of binding Backspace. Any other key is
                // stored with whatever modifiers are held. Setting Value updates the config entry
                // at once.
                if (key == KeyCode.Backspace) s_waiting.Entry.Value = KeyboardShortcut.Empty;
                else s_waiting.Entry.Value = new KeyboardShortcut(key, new List<KeyCode>(Controls.HeldModifiers()).ToArray());

                RingsPlugin.Log.LogInfo($"Key for '{s_waiting.Label}' set to {s_waiting.Entry.Value}.");
                // Capture ends after one key, and Refresh swaps "press a key..." for the new
                // binding.
                s_waiting = null;
                Refresh();
                break;
            }
        }

        /// <summary>
        /// Built once on the first capture and reused for every later frame.
        /// </summary>
        private static KeyCode[] s_capturable;

        // Anything an in-game key could plausibly be: not the left and right
        // mouse buttons, not Escape, not a joystick button, not a modifier alone.
        private static KeyCode[] Capturable()
        {
            if (s_capturable != null) return s_capturable;
            List<KeyCode> keys = new List<KeyCode>();
            // The Contains check keeps a single entry per value, even if the enum lists a value
            // under more than one name.
            foreach (KeyCode key in Enum.GetValues(typeof(KeyCode)))
            {
                switch (key)
                {
                    case KeyCode.None:
                    case KeyCode.Mouse0:
                    case KeyCode.Mouse1:
                    case KeyCode.Escape:
                        continue;                                        
                }

                // Joystick buttons, from JoystickButton0 upward, are dropped, along with each
                // modifier key. A modifier is therefore only recorded as held alongside another key.
                if (key >= KeyCode.JoystickButton0 || key == KeyCode.LeftShift || key == KeyCode.RightShift || key == KeyCode.LeftControl ||
                    key == KeyCode.RightControl || key == KeyCode.LeftAlt || key == KeyCode.RightAlt || key == KeyCode.LeftCommand ||
                    key == KeyCode.RightCommand || key == KeyCode.LeftMeta || key == KeyCode.RightMeta || key == KeyCode.LeftWindows ||
                    key == KeyCode.RightWindows || key == KeyCode.AltGr)
                {
                    continue;
                }

                if (!keys.Contains(key)) keys.Add(key);
            }
            // The assignment inside the return caches the array for every later call.
            return s_capturable = keys.ToArray();
        }

        /// <summary>
        /// One binding: its label, the config entry it edits, and the button made for it in Build.
        /// The button is null until then, and Refresh skips such rows.
        /// </summary>
        private sealed class Row
        {
            public string Label = "";
            public ConfigEntry<KeyboardShortcut> Entry;
            public GameObject Button;
        }
    }
}
