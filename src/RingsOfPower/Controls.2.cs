using System;
using System.Collections.Generic;
using System.Reflection;
using BepInEx;
using BepInEx.Configuration;
using BepInEx.Bootstrap;
using HarmonyLib;
using Jotunn.Entities;
using Jotunn.Extensions;
using Jotunn.Managers;
using UnityEngine;

namespace RingsOfPower
{
    /// <summary>
    /// The controls. Nothing in this mod happens unless the wearer asks.
    ///
    /// Every frame the keys of the worn ring's powers are offered, and
    /// <see cref="Resolve"/> then acts on each pressed key once. A Speed ring gives
    /// the Dash and the Slam. A Force, Time, Storm or Light ring answers the power
    /// keys. The <see cref="RingId.Eternal">Eternal Ring</see> holds those powers on
    /// keys of its own, along with the lightning and the fireball.
    ///
    /// The <b>Fury-ring</b> is not a ring to wear, but a weapon to hold.
    /// </summary>
    internal static class Controls
    {
        /// <summary>The player the ring state was last reset for.</summary>
        private static Player s_player;

        private static readonly MethodInfo s_takeInput = AccessTools.Method(typeof(Player), "TakeInput");

        public static bool InPlayerUpdate;

        private static readonly KeyCode[] s_modifiers =
        {
            KeyCode.LeftShift,
            KeyCode.RightShift,
            KeyCode.LeftControl,
            KeyCode.RightControl,
            KeyCode.LeftAlt,
            KeyCode.RightAlt,
        };

        /// <summary>The ring worn, the Eternal Ring among them.</summary>
        public static RingDef Worn { get; private set; }

        public static ItemDrop.ItemData WornItem { get; private set; }

        /// <summary>Whether a Fury-ring, a weapon, is equipped.</summary>
        public static bool FuryHeld { get; private set; }

        public static bool Has(RingId power)
        {
            if (power == RingId.Fury && FuryHeld) return true;
            return Worn != null && (Worn.Id == power || Worn.Id == RingId.Eternal);
        }

        public static void Say(Player player, string text)
        {
            player.Message(MessageHud.MessageType.Center, text, 0, null);
        }

        public static void Tick(Player player)
        {
            if (!ReferenceEquals(s_player, player))
            {
                s_player = player;
                Dash.Reset();
                SlowTime.Reset();
                Protection.Reset();
                Force.Reset();
                Fury.Reset();
                Finder.Reset();
            }

            ReadWorn(player);
            Dash.FrameTick(player);
            SlowTime.Tick(player, Has(RingId.Time));
            Protection.Tick(player, Has(RingId.Protection));
            Storms.Tick(player);
            Finder.Tick(player);
            Tempo.Tidy();
            s_offers.Clear();

            // The menu key works whatever ring is worn.
            if (!KeyMenu.IsOpen) Offer(Settings.MenuKey, KeyMenu.Toggle);

            bool input = s_takeInput == null || (bool)s_takeInput.Invoke(player, null);
            if (input && !KeyMenu.IsOpen && !player.IsDead()) OfferPowers(player);

            Resolve();
        }

        /// <summary>
        /// Offers the keys of the worn ring's powers.
        ///
        /// A power is offered here and not answered here: <see cref="Resolve"/> acts
        /// once all offers of the frame are in.
        /// </summary>
        private static void OfferPowers(Player player)
        {
            if (Has(RingId.Speed))
            {
                Offer(Settings.DashKey, () => Dash.OnDashKey(player, Settings.DashKey.Value.MainKey));
                Offer(Settings.SlamKey, () => Dash.OnSlamKey(player, Settings.SlamKey.Value.MainKey));
            }

            if (Worn == null) return;

            switch (Worn.Id)
            {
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

                // The Eternal Ring keeps the powers of the other rings on keys of its own.
                case RingId.Eternal:
                    Offer(Settings.EternalForceKey, () => Force.Use(player));
                    Offer(Settings.EternalTimeKey, () => SlowTime.Toggle(player));
                    Offer(Settings.EternalStormsKey, () => Storms.Toggle(player));
                    Offer(Settings.EternalWeatherKey, () => Storms.Natural(player));
                    Offer(Settings.EternalLightKey, () => DayNight.Use(player));
                    Offer(Settings.EternalLightningKey, () => Fury.LightningKey(player));
                    Offer(Settings.EternalFireballKey, () => Fury.MeteorKey(player, WornItem));
                    break;
            }
        }

        private static void ReadWorn(Player player)
        {
            Worn = null;
            WornItem = null;
            FuryHeld = false;

            var inventory = player.GetInventory();

            foreach (var item in inventory.GetAllItems())
            {
                if (!item.m_equipped) continue;

                RingDef ring = Rings.Of(item);
                if (ring == null) continue;

                if (ring.Weapon) FuryHeld = true;
                else
                {
                    Worn = ring;
                    WornItem = item;
                }
            }
        }

        private static void Offer(ConfigEntry<KeyboardShortcut> entry, Action act)
        {
            KeyboardShortcut shortcut = entry.Value;
            if (shortcut.MainKey == KeyCode.None || !WentDown(shortcut.MainKey)) return;

            foreach (KeyCode modifier in shortcut.Modifiers)
                if (!ZInput.GetKey(modifier)) return;

            s_offers.Add((shortcut, act));
        }

        /// <summary>
        /// The powers offered this frame. A key goes to the power on the chord with
        /// the most modifiers; a power on a chord with fewer modifiers for the same
        /// key is skipped.
        /// </summary>
        private static readonly List<(KeyboardShortcut shortcut, Action act)> s_offers = new List<(KeyboardShortcut, Action)>();

        /// <summary>Keys this plugin has asked about, and each one's answer.</summary>
        private static readonly Dictionary<KeyCode, bool> s_wasDown = new Dictionary<KeyCode, bool>();
        private static readonly Dictionary<KeyCode, int> s_polledFrame = new Dictionary<KeyCode, int>();
        private static readonly Dictionary<KeyCode, bool> s_wentDown = new Dictionary<KeyCode, bool>();

        private static void Resolve()
        {
            foreach ((KeyboardShortcut shortcut, Action act) in s_offers)
            {
                int weight = Count(shortcut.Modifiers);
                bool spoken = false;

                foreach ((KeyboardShortcut other, Action _) in s_offers)
                    if (other.MainKey == shortcut.MainKey && Count(other.Modifiers) > weight)
                        spoken = true;

                if (spoken) continue;

                try { act(); }
                catch (Exception e) { RingsPlugin.Log.LogError($"The power on {shortcut} failed: {e}"); }
            }

            s_offers.Clear();
        }

        private static int Count(IEnumerable<KeyCode> keys)
        {
            int n = 0;
            foreach (KeyCode _ in keys) n++;
            return n;
        }

        /// <summary>
        /// The one way every power asks whether its key went down this frame.
        ///
        /// This answers from the held state itself: down now, and not down when last
        /// polled. Within one frame every caller gets the same answer, so one press
        /// is one power.
        /// </summary>
        public static bool WentDown(KeyCode key)
        {
            int frame = Time.frameCount;
            if (s_polledFrame.TryGetValue(key, out int seen) && seen == frame)
                return s_wentDown[key];

            bool down = ZInput.GetKey(key);
            s_wasDown.TryGetValue(key, out bool before);
            bool went = down && !before;

            s_wasDown[key] = down;
            s_polledFrame[key] = frame;
            s_wentDown[key] = went;
            return went;
        }

        /// <summary>The modifiers held right now.</summary>
        public static IEnumerable<KeyCode> HeldModifiers()
        {
            foreach (KeyCode key in s_modifiers)
                if (ZInput.GetKey(key)) yield return key;
        }
    }
}
