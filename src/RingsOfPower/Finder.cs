/*
 * Reveals undiscovered sites as boss pins on the local map while the player carries the configured
 * item. Tick checks at most every two seconds; while the item is carried, it asks the server for
 * the site list through Net and checks the sites it already holds, and OnSites replaces that cache
 * when an answer arrives. Reset empties the cache and rewinds both timers, so the next carried
 * check asks at once.
 */
using System;
using System.Collections.Generic;
using Jotunn.Managers;
using UnityEngine;

namespace RingsOfPower
{
    /// <summary>
    /// The Wishbone being held reveals the sites that are still undiscovered, as map pins.
    /// The list comes from the server, and only the player's own client sees the pins -
    /// the map of Valheim is local.
    /// </summary>
    internal static class Finder
    {
        internal struct Site
        {
            public string Name;
            public Vector3 Position;
        }

        private static readonly List<Site> s_sites = new List<Site>();
        private static bool s_haveList;
        private static float s_nextCheck;
        /// <summary>
        /// Set far in the past so the first carried check asks straight away: at Time.time 5, 5 -
        /// (-1000) is well over ten.
        /// </summary>
        private static float s_askedAt = -1000f;

        private const float CheckEvery = 2f;
        private const float AskAgainEvery = 60f;
        private const float AskFirstEvery = 10f;

        public static void Reset()
        {
            s_sites.Clear();
            s_haveList = false;
            s_askedAt = -1000f;
            s_nextCheck = 0f;
        }

        public static void Tick(Player player)
        {
            if (Time.time < s_nextCheck) return;
            // The next check time is set before the early returns, so a player without the item is
            // also looked at only every CheckEvery seconds.
            s_nextCheck = Time.time + CheckEvery;

            if (Minimap.instance == null || player.IsDead() || !Carrying(player)) return;

            // Before any answer the request repeats every AskFirstEvery (10 s), afterwards every
            // AskAgainEvery (60 s); meanwhile the sites already held are still checked below.
            if (Time.time - s_askedAt > (s_haveList ? AskAgainEvery : AskFirstEvery))
            {
                s_askedAt = Time.time;
                Net.AskForSites();
            }

            float radius = Settings.DetectRadius.Value;
            Vector3 origin = player.transform.position;
            foreach (Site site in s_sites)
            {
                // Height is ignored, so a site far above or below counts once its ground position
                // is within the radius.
                float distance = Utils.DistanceXZ(origin, site.Position);
                if (distance > radius) continue;
                // Only a true result from DiscoverLocation is announced, so a site it refuses is
                // passed again on each check without a message.
                if (Minimap.instance.DiscoverLocation(site.Position, Minimap.PinType.Boss, site.Name, false))
                {
                    Controls.Say(player, "The Wishbone stirs: " + site.Name + " is marked on your map");
                    RingsPlugin.Log.LogInfo($"Wishbone: {site.Name} found at ({site.Position.x:0}, {site.Position.z:0}), {distance:0} m away.");
                }
            }
        }

        private static bool Carrying(Player player)
        {
            string wanted = Settings.DetectItem.Value.Trim();
            // An empty setting turns detection off. Otherwise an item matches by drop prefab name,
            // ignoring case; when the setting is Wishbone, the game's wishbone also matches by its
            // shared name token.
            if (wanted.Length == 0) return false;
            bool plain = string.Equals(wanted, "Wishbone", StringComparison.OrdinalIgnoreCase);

            foreach (ItemDrop.ItemData item in player.GetInventory().GetAllItems())
            {
                if (item.m_dropPrefab != null && string.Equals(item.m_dropPrefab.name, wanted, StringComparison.OrdinalIgnoreCase))
                    return true;
                if (plain && item.m_shared.m_name == "$item_wishbone")
                    return true;
            }
            return false;
        }

        /// <summary>The server's answer: the sites that are not discovered yet.</summary>
        public static void OnSites(List<Site> sites)
        {
            // The new list replaces the cache rather than merging with it, so sites missing from
            // an answer stop being checked.
            s_sites.Clear();
            s_sites.AddRange(sites);
            s_haveList = true;
        }
    }
}
