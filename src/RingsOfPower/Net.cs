/*
 * Carries the mod's multiplayer messages over the game's routed RPC system. Register hooks up four
 * handlers, but it does nothing if ZRoutedRpc.instance does not exist yet, so it must run after
 * that. AskForSites sends a site request. The server answers only the asking peer with each placed
 * site's name and position, and that reply is handed to Finder.OnSites. Bolts go to every peer as
 * a struck flag followed by a point list, and time-of-day requests pass a name string to
 * DayNight.OnRequest.
 */
using System;
using System.Collections.Generic;
using UnityEngine;

namespace RingsOfPower
{
    internal static class Net
    {
        private const string BoltRpc = "RoP_Bolt";
        private const string TimeRpc = "RoP_TimeOfDay";
        private const string SitesAskRpc = "RoP_SitesAsk";
        private const string SitesRpc = "RoP_Sites";

        public static void Register()
        {
            if (ZRoutedRpc.instance == null)
            {
                return;
            }
            ZRoutedRpc.instance.Register<ZPackage>(BoltRpc, OnBolt);
            ZRoutedRpc.instance.Register<string>(TimeRpc, DayNight.OnRequest);
            // This message has no payload, so the handler only receives the sender's id.
            ZRoutedRpc.instance.Register(SitesAskRpc, OnSitesAsk);
            ZRoutedRpc.instance.Register<ZPackage>(SitesRpc, OnSites);
        }

        public static void AskForSites()
        {
            if (ZRoutedRpc.instance != null)
            {
                ZRoutedRpc.instance.InvokeRoutedRPC(SitesAskRpc);
            }
        }

        private static void OnSitesAsk(long sender)
        {
            // Only the server replies. Any other peer ignores the request.
            if (ZNet.instance == null || !ZNet.instance.IsServer())
            {
                return;
            }
            List<Finder.Site> all = Sites.Placed();
            ZPackage package = new ZPackage();
            package.Write(all.Count);
            foreach (Finder.Site site in all)
            {
                package.Write(site.Name);
                package.Write(site.Position);
            }
            ZRoutedRpc.instance.InvokeRoutedRPC(sender, SitesRpc, package);
        }

        private static void OnSites(long sender, ZPackage package)
        {
            try
            {
                // The count is capped at 64, so a larger count reads only the first 64 entries. A
                // package shorter than its count throws, and the warning below logs it.
                int count = Mathf.Min(package.ReadInt(), 64);
                List<Finder.Site> sites = new List<Finder.Site>(count);
                for (int i = 0; i < count; i++)
                {
                    sites.Add(new Finder.Site { Name = package.ReadString(), Position = package.ReadVector3() });
                }
                Finder.OnSites(sites);
            }
            catch (Exception e)
            {
                RingsPlugin.Log.LogWarning("The list of sites could not be read: " + e.Message);
            }
        }

        public static void SendBolt(List<Vector3> points, bool struck)
        {
            // A bolt needs at least two points to make one segment.
            if (ZRoutedRpc.instance == null || points.Count < 2)
            {
                return;
            }
            ZPackage package = new ZPackage();
            package.Write(struck);
            package.Write(points.Count);
            foreach (Vector3 point in points)
            {
                package.Write(point);
            }
            ZRoutedRpc.instance.InvokeRoutedRPC(ZRoutedRpc.Everybody, BoltRpc, package);
        }

        private static void OnBolt(long sender, ZPackage package)
        {
            try
            {
                bool struck = package.ReadBool();
                int count = Mathf.Min(package.ReadInt(), 64);
                List<Vector3> points = new List<Vector3>(count);
                for (int i = 0; i < count; i++)
                {
                    points.Add(package.ReadVector3());
                }
                if (points.Count < 2)
                {
                    return;
                }
                Player local = Player.m_localPlayer;
                // Peers more than 150 units from the bolt's start skip drawing it. With no local
                // player, the bolt is drawn anyway.
                if (local != null && Vector3.Distance(local.transform.position, points[0]) > 150f)
                {
                    return;
                }
                Effects.PlayLocal("sfx_staff_lightning_fire", points[0], Quaternion.identity, 12f);
                for (int i = 1; i < points.Count; i++)
                {
                    // Each pair of neighbouring points makes one segment, so four points give
                    // three. The first segment gets 0.35 for this argument and the rest get 0.28.
                    Bolt.Spawn(points[i - 1], points[i], i == 1 ? 0.35f : 0.28f, 0.4f,
                        Vfx.LightningBlue, 1.2f, 4f, 12f);
                    if (struck)
                    {
                        Effects.PlayLocal("fx_chainlightning_hit", points[i], Quaternion.identity, 12f);
                    }
                }
            }
            catch (Exception e)
            {
                RingsPlugin.Log.LogWarning("A lightning bolt could not be drawn: " + e.Message);
            }
        }

        public static void AskForTimeChange(string who)
        {
            if (ZRoutedRpc.instance == null)
            {
                return;
            }
            // The message is sent with no target peer, so it goes to the server.
            ZRoutedRpc.instance.InvokeRoutedRPC(TimeRpc, who);
        }
    }
}
