/*
 * Registers the 'rings' console command and handles its subcommands. Run takes the first word
 * after the command as the subcommand and joins everything after it, lowercased, as its argument.
 * The bare command, 'where' and 'place' are settled in the first switch; every other word needs
 * devcommands and a character in the world before the second switch sees it. Status and Matches
 * read the ring list from Rings.All.
 */
using System.Collections.Generic;
using System.Text;
using UnityEngine;

namespace RingsOfPower
{
    /// <summary>
    /// The 'rings' console command: what you carry, placing the sites, and - under devcommands - where the
    /// sites are, fetching rings, bringing a guardian, or bringing the altar.
    /// </summary>
    internal static class Commands
    {
        const string Name = "rings";

        static bool _added;

        public static void Add()
        {
            if (_added) return;
            // The flag is set before the attempt, so a registration that throws is not tried again
            // on a later call.
            _added = true;

            try
            {
                new Terminal.ConsoleCommand(Name,
                    "Rings of Power: what you carry. 'rings where', 'rings place' (host); 'rings give <ring|all>', 'rings guardian <ring>', 'rings altar' (devcommands).",
                    args => Run(args.Context, args.Args),
                    false, false, false, false, false, false,
                    () => new List<string> { "where", "place", "give", "guardian", "altar" },
                    false, false, false);
            }
            catch (System.Exception ex)
            {
                // A console command the mod could not add is not a reason to stop.
                RingsPlugin.Log.LogWarning("The 'rings' console command could not be added: " + ex.Message);
            }
        }

        static void Run(Terminal terminal, string[] args)
        {
            if (terminal == null) return;

            // args[0] is the command itself; for "rings give Ring of Speed", what is "give" and
            // rest is "ring of speed".
            string what = args.Length > 1 ? args[1].ToLowerInvariant() : "";
            string rest = args.Length > 2 ? string.Join(" ", args, 2, args.Length - 2).ToLowerInvariant() : "";
            var player = Player.m_localPlayer;
            bool cheat = Terminal.m_cheat;

            // 'where' checks devcommands itself, while 'place' reaches Sites.PlaceNow with no
            // check here.
            switch (what)
            {
                case "":
                    terminal.AddString(Status(player));
                    return;
                case "where":
                    if (!cheat) { terminal.AddString("Needs devcommands: the sites are for finding."); return; }
                    foreach (var line in Sites.Report()) terminal.AddString(line);
                    return;
                case "place":
                    Sites.PlaceNow(terminal);
                    return;
            }

            // Unknown words also stop here, so without devcommands they get this message rather
            // than the usage line.
            if (!cheat) { terminal.AddString("Needs devcommands."); return; }
            if (player == null) { terminal.AddString("Enter a world with a character first."); return; }

            switch (what)
            {
                case "give":
                    foreach (var def in Rings.All)
                    {
                        // A word that matches several names gives each of them; a ring the
                        // inventory refuses is skipped without a message.
                        if (rest != "all" && !Matches(def, rest)) continue;
                        var item = RingItems.Prefab(def.Id);
                        if (item != null && player.GetInventory().AddItem(item, 1))
                            terminal.AddString("Given: " + def.Name);
                    }
                    return;
                case "guardian":
                    foreach (var def in Rings.All)
                    {
                        // Only the first ring that has a guardian, matches, and whose prefab
                        // exists is spawned before returning; otherwise the loop ends at the
                        // "Which?" line.
                        if (!def.HasGuardian || !Matches(def, rest)) continue;
                        var prefab = ZNetScene.instance.GetPrefab(def.GuardianPrefab);
                        if (prefab == null) continue;
                        // Twelve metres ahead of the player, turned by the reversed forward to
                        // face them.
                        var spot = player.transform.position + player.transform.forward * 12f;
                        var guardianObject = Object.Instantiate(prefab, spot,
                            Quaternion.LookRotation(-player.transform.forward));
                        var body = guardianObject.GetComponent<Character>();
                        // With no Character on the spawned object the level is not set, yet the
                        // message below still names it.
                        body?.SetLevel(Settings.GuardianLevel.Value);
                        terminal.AddString($"{def.GuardianName} is here, at level {Settings.GuardianLevel.Value}.");
                        return;
                    }
                    terminal.AddString("Which? speed, force, time, protection, storms, light or fury.");
                    return;
                case "altar":
                    var prefabAltar = ZNetScene.instance.GetPrefab("RoP_EternalAltar");
                    if (prefabAltar != null)
                    {
                        var at = player.transform.position + player.transform.forward * 4f;
                        // Snapped to the ground so the altar neither floats nor sinks where the
                        // terrain slopes.
                        at.y = Vfx.GroundHeight(at);
                        Object.Instantiate(prefabAltar, at, Quaternion.LookRotation(-player.transform.forward));
                        terminal.AddString("An altar stands before you.");
                    }
                    return;
                default:
                    terminal.AddString("rings, rings where, rings place, rings give <ring|all>, rings guardian <ring>, rings altar");
                    return;
            }
        }

        static bool Matches(RingDef def, string what) =>
            what.Length > 0 && (def.Id.ToString().ToLowerInvariant() == what
                                || def.Name.ToLowerInvariant().Contains(what));

        static string Status(Player player)
        {
            if (player == null) return "Enter a world with a character first.";

            var sb = new StringBuilder("Rings of Power:");
            // A set, so a ring carried in several stacks is listed once.
            var carried = new HashSet<RingId>();
            foreach (var item in player.GetInventory().GetAllItems())
            {
                var def = Rings.Of(item);
                if (def != null) carried.Add(def.Id);
            }

            foreach (var def in Rings.All)
            {
                string state = carried.Contains(def.Id)
                    ? (Controls.Worn?.Id == def.Id || (def.Weapon && Controls.FuryHeld) ? "worn" : "carried")
                    : "not carried";
                string source = def.HasGuardian ? "; guarded in " + def.BiomeName : "; forged at the altar in the Ashlands";
                sb.Append($"\n  {def.Name}: {state}{source}");
            }
            return sb.ToString();
        }
    }
}
