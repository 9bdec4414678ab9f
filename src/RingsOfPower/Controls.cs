/*
 * Tick is the per-update entry point. When a different player is passed, it resets every power's
 * state; it then reads the equipped rings into Worn, WornItem and FuryHeld, ticks each power with
 * whether a ring grants it, and gathers key presses as offers. Offer accepts a shortcut whose main
 * key went down this frame with all its modifiers held, and Resolve runs each offer not outranked
 * by one on the same main key with more modifiers. WentDown caches each key's edge per frame, so
 * several shortcuts sharing a key see the same press.
 */
using System.Collections.Generic;
using System.Reflection;
using BepInEx.Configuration;
using HarmonyLib;
using UnityEngine;

namespace RingsOfPower;

internal static class Controls {
    private static readonly MethodInfo s_takeInput = AccessTools.Method(typeof(Player), "TakeInput");

    // Shift, Ctrl and Alt keys alike.
    private static readonly KeyCode[] s_modifiers = {
        KeyCode.LeftShift, KeyCode.RightShift,
        KeyCode.LeftControl, KeyCode.RightControl,
        KeyCode.LeftAlt, KeyCode.RightAlt
    };

    // Each key's state as last polled, so that a press is seen once per frame.
    private static readonly Dictionary<KeyCode, bool> s_wasDown = new();
    private static readonly Dictionary<KeyCode, int> s_polledFrame = new();
    private static readonly Dictionary<KeyCode, bool> s_wentDown = new();

    /// <summary>
    /// Offers gathered during one Tick; the list is emptied before gathering and again after
    /// Resolve.
    /// </summary>
    private static readonly List<(KeyboardShortcut Key, System.Action Act)> s_offers = new();

    /// <summary>
    /// The player last ticked; a different player means the power states belong to someone else, so
    /// they are reset.
    /// </summary>
    private static Player s_player;

    public static RingDef Worn { get; private set; }
    public static ItemDrop.ItemData WornItem { get; private set; }
    public static bool FuryHeld { get; private set; }

    public static bool Has(RingId power) {
        // The Eternal ring grants every power, Fury included; otherwise the worn ring grants only
        // its own power, and Fury also comes from a held weapon ring.
        return (power == RingId.Fury && FuryHeld) || (Worn != null && (Worn.Id == power || Worn.Id == RingId.Eternal));
    }

    public static void Say(Player player, string text) {
        player.Message(MessageHud.MessageType.Center, text);
    }

    public static bool InPlayerUpdate;

    public static void Tick(Player player) {
        if (s_player != player) {
            s_player = player;
            Dash.Reset();
            SlowTime.Reset();
            Protection.Reset();
            Force.Reset();
            Fury.Reset();
            Finder.Reset();
            Invisibility.Reset();
            Flight.Reset();
            Levitation.Reset();
            TimeField.Reset();
        }

        // Worn must be read before the powers tick and before keys are offered, since both depend
        // on it.
        ReadWorn(player);
        Dash.FrameTick(player);
        SlowTime.Tick(player, Has(RingId.Time));
        Protection.Tick(player, Has(RingId.Protection));
        Invisibility.Tick(player, Has(RingId.Invisibility));
        Flight.Tick(player, Has(RingId.Flight));
        Levitation.Tick(player, Has(RingId.Gravity));
        TimeField.Tick(player, Has(RingId.Stillness), Has(RingId.Perception));
        Storms.Tick(player);
        Finder.Tick(player);
        Tempo.Tidy();

        s_offers.Clear();

        // The menu key is read whether or not the player may act; the power keys only when
        // they may.
        if (!KeyMenu.IsOpen) {
            // The menu key is offered only while the menu is closed, and it goes through the same
            // resolution as the power keys.
            Offer(Settings.MenuKey, () => KeyMenu.Toggle());
        }

        if (TakesInput(player) && !KeyMenu.IsOpen && !player.IsDead()) {
            OfferPowers(player);
        }

        Resolve();
    }

    private static void OfferPowers(Player player) {
        // The dash keys depend on Has, so the Eternal ring offers them too, alongside its own keys
        // below.
        if (Has(RingId.Speed)) {
            Offer(Settings.DashKey, () => Dash.OnDashKey(player, Settings.DashKey.Value.MainKey));
            Offer(Settings.SlamKey, () => Dash.OnSlamKey(player, Settings.SlamKey.Value.MainKey));
        }

        if (Worn == null) {
            return;
        }

        switch (Worn.Id) {
            case RingId.Force:
                Offer(Settings.RingPowerKey, () => Force.Use(player));
                break;

            case RingId.Time:
                Offer(Settings.RingPowerKey, () => SlowTime.Toggle(player));
                break;

            case RingId.Storms:
                Offer(Settings.RingPowerKey, () => Storms.Toggle(player));
                Offer(Settings.RingPowerAltKey, () => Storms.Natural(player));
                break;

            case RingId.Light:
                Offer(Settings.RingPowerKey, () => DayNight.Use(player));
                break;

            case RingId.Invisibility:
                Offer(Settings.RingPowerKey, () => Invisibility.Toggle(player));
                break;

            case RingId.Flight:
                Offer(Settings.RingPowerKey, () => Flight.Toggle(player));
                break;

            case RingId.Gravity:
                Offer(Settings.RingPowerKey, () => Levitation.Toggle(player));
                break;

            case RingId.Stillness:
                Offer(Settings.RingPowerKey, () => TimeField.Toggle(player, TimeField.Kind.Stillness));
                break;

            case RingId.Perception:
                Offer(Settings.RingPowerKey, () => TimeField.Toggle(player, TimeField.Kind.Perception));
                break;

            // Each Eternal power has its own configured key, so all of them are live together and
            // Resolve separates shared main keys by their modifiers.
            case RingId.Eternal:
                Offer(Settings.EternalForceKey, () => Force.Use(player));
                Offer(Settings.EternalTimeKey, () => SlowTime.Toggle(player));
                Offer(Settings.EternalStormsKey, () => Storms.Toggle(player));
                Offer(Settings.EternalWeatherKey, () => Storms.Natural(player));
                Offer(Settings.EternalLightKey, () => DayNight.Use(player));
                Offer(Settings.EternalLightningKey, () => Fury.LightningKey(player));
                // The fireball key receives WornItem, which here is the equipped Eternal ring.
                Offer(Settings.EternalFireballKey, () => Fury.MeteorKey(player, WornItem));
                Offer(Settings.EternalInvisibilityKey, () => Invisibility.Toggle(player));
                Offer(Settings.EternalFlightKey, () => Flight.Toggle(player));
                Offer(Settings.EternalGravityKey, () => Levitation.Toggle(player));
                Offer(Settings.EternalStillnessKey, () => TimeField.Toggle(player, TimeField.Kind.Stillness));
                Offer(Settings.EternalPerceptionKey, () => TimeField.Toggle(player, TimeField.Kind.Perception));
                break;
        }
    }

    // Whether the player takes input; true when the game's method could not be found.
    public static bool TakesInput(Player player) {
        return s_takeInput == null || (bool)s_takeInput.Invoke(player, null);
    }

    // The worn ring and whether the fury ring is held, from what is equipped.
    private static void ReadWorn(Player player) {
        Worn = null;
        WornItem = null;
        FuryHeld = false;
        // With several non-weapon rings equipped, the last one in inventory order becomes Worn.
        foreach (ItemDrop.ItemData item in player.GetInventory().GetAllItems()) {
            if (!item.m_equipped) {
                continue;
            }

            RingDef def = Rings.Of(item);
            if (def == null) {
                continue;
            }

            if (def.Weapon) {
                FuryHeld = true;
            } else {
                Worn = def;
                WornItem = item;
            }
        }
    }

    // With several power shortcuts live at once a modifier distinguishes them, so the most
    // specific one that is fully held down claims the key and the rest stand down.
    private static void Offer(ConfigEntry<KeyboardShortcut> entry, System.Action act) {
        KeyboardShortcut key = entry.Value;
        // The press test comes first, so WentDown records the key's state even when the modifiers
        // then fail.
        if (key.MainKey == KeyCode.None || !WentDown(key.MainKey)) {
            return;
        }

        // Extra held modifiers do not disqualify a shortcut: with Shift held, both F and Shift+F
        // are offered, and Resolve chooses between them.
        foreach (KeyCode modifier in key.Modifiers) {
            if (!ZInput.GetKey(modifier)) {
                return;
            }
        }

        s_offers.Add((key, act));
    }

    private static void Resolve() {
        foreach ((KeyboardShortcut key, System.Action act) in s_offers) {
            // For example, with offers F and Shift+F, F has 0 modifiers and Shift+F has 1, so only
            // Shift+F runs; two offers on one key with equal modifier counts both run.
            int specificity = Count(key.Modifiers);
            bool beaten = false;
            foreach ((KeyboardShortcut other, _) in s_offers) {
                if (other.MainKey == key.MainKey && Count(other.Modifiers) > specificity) {
                    beaten = true;
                }
            }

            if (!beaten) {
                // Each action is caught separately, so one failing power neither stops the others
                // nor breaks Tick.
                try {
                    act();
                } catch (System.Exception e) {
                    RingsPlugin.Log.LogError($"The power on {key} failed: {e}");
                }
            }
        }

        s_offers.Clear();
    }

    /// <summary>
    /// Counted by hand because Modifiers is only an enumerable.
    /// </summary>
    private static int Count(IEnumerable<KeyCode> keys) {
        int n = 0;
        foreach (KeyCode _ in keys) {
            n++;
        }

        return n;
    }

    // A transition is not drawn twice in one frame.
    public static bool WentDown(KeyCode key) {
        // For example, in frame 100 the first call sees the key down and not down before, so it
        // returns true; a second call in frame 100 returns the cached true; in frame 101, with the
        // key still held, before is true, so it returns false.
        int frame = Time.frameCount;
        if (s_polledFrame.TryGetValue(key, out int done) && done == frame) {
            return s_wentDown[key];
        }

        bool now = ZInput.GetKey(key);
        // A key never polled before reads as up, so the first poll while it is held counts as a
        // press.
        s_wasDown.TryGetValue(key, out bool before);
        bool just = now && !before;

        s_wasDown[key] = now;
        s_polledFrame[key] = frame;
        s_wentDown[key] = just;

        return just;
    }

    /// <summary>
    /// The sequence is enumerated lazily, so the held keys are read each time it is walked.
    /// </summary>
    public static IEnumerable<KeyCode> HeldModifiers() {
        foreach (KeyCode key in s_modifiers) {
            if (ZInput.GetKey(key)) {
                yield return key;
            }
        }
    }
}
