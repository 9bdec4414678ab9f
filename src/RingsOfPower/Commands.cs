/*
 * Registers the 'rings' terminal command once and routes its words: args[0] is the command itself,
 * args[1] picks the branch, and everything after that is joined into a ring name. A bare 'rings'
 * prints each ring's status, 'where' needs devcommands, and 'place' is handed to Sites. The other
 * subcommands, 'give', 'guardian' and 'altar', need devcommands and a local character, and spawn
 * items or objects near the player.
 */
using System.Collections.Generic;
using System.Text;
using UnityEngine;

namespace RingsOfPower;

// The 'rings' console command: what is carried and worn, where the sites are, and helpers
// for developers.
internal static class Commands {
    private const string Name = "rings";

    /// <summary>
    /// Guards against registering the command twice when Add is called again.
    /// </summary>
    private static bool _added;

    public static void Add() {
        if (_added) {
            return;
        }

        _added = true;

        // An exception while registering is logged as a warning, and the plugin carries on without
        // the command.
        try {
            new Terminal.ConsoleCommand(
                Name,
                "Rings of Power: what you carry. 'rings where', 'rings place' (host); 'rings give <ring|all>', 'rings guardian <ring>', 'rings altar' (devcommands).",
                args => Run(args.Context, args.Args),
                optionsFetcher: () => new List<string> { "where", "place", "give", "guardian", "altar" });
        } catch (System.Exception e) {
            RingsPlugin.Log.LogWarning("The 'rings' console command could not be added: " + e.Message);
        }
    }

    private static void Run(Terminal terminal, string[] args) {
        if (terminal == null) {
            return;
        }

        string what = args.Length > 1 ? args[1].ToLowerInvariant() : "";
        // Several words are joined with spaces: for 'rings give ring of speed' the array has 5
        // entries, so the 3 words from index 2 form 'ring of speed'.
        string which = args.Length > 2 ? string.Join(" ", args, 2, args.Length - 2).ToLowerInvariant() : "";
        Player player = Player.m_localPlayer;
        bool cheats = Terminal.m_cheat;

        if (what == "") {
            terminal.AddString(Status(player));
            return;
        }

        // The devcommands check for 'where' comes first, so without devcommands the report is
        // never reached.
        if (what == "where" && !cheats) {
            terminal.AddString("Needs devcommands: the sites are for finding.");
            return;
        }

        // 'rings where' and 'rings place' are read by the host without a character being needed.
        if (what == "where") {
            foreach (string line in Sites.Report()) {
                terminal.AddString(line);
            }

            return;
        }

        // Within this method, 'place' has no devcommands or character check of its own.
        if (what == "place") {
            Sites.PlaceNow(terminal);
            return;
        }

        if (!cheats) {
            terminal.AddString("Needs devcommands.");
            return;
        }

        if (player == null) {
            terminal.AddString("Enter a world with a character first.");
            return;
        }

        switch (what) {
            case "give":
                foreach (RingDef def in Rings.All) {
                    // 'all' skips matching. An empty name matches nothing and prints nothing, and
                    // a name fragment can match several rings, each of which is given.
                    if (which != "all" && !Matches(def, which)) {
                        continue;
                    }

                    GameObject prefab = RingItems.Prefab(def.Id);
                    // The line is printed only when the inventory accepted the item.
                    if (prefab != null && player.GetInventory().AddItem(prefab, 1)) {
                        terminal.AddString("Given: " + def.Name);
                    }
                }
                break;

            case "guardian":
                // The level a guardian carries is Settings.GuardianLevel.
                foreach (RingDef def in Rings.All) {
                    // The first matching ring whose prefab is found is spawned 12 units ahead,
                    // turned to face the player, and the method returns; with no name or no match,
                    // the hint below is printed.
                    if (def.HasGuardian && Matches(def, which)) {
                        GameObject prefab = ZNetScene.instance.GetPrefab(def.GuardianPrefab);
                        if (prefab != null) {
                            Vector3 at = player.transform.position + player.transform.forward * 12f;
                            Quaternion rot = Quaternion.LookRotation(-player.transform.forward);
                            GameObject made = Object.Instantiate(prefab, at, rot);
                            made.GetComponent<Character>()?.SetLevel(Settings.GuardianLevel.Value);
                            terminal.AddString($"{def.GuardianName} is here, at level {Settings.GuardianLevel.Value}.");
                            return;
                        }
                    }
                }
                terminal.AddString("Which? speed, force, time, protection, storms, light or fury.");
                break;

            case "altar":
                GameObject altarPrefab = ZNetScene.instance.GetPrefab(Rings.AltarPrefab);
                if (altarPrefab != null) {
                    Vector3 at = player.transform.position + player.transform.forward * 4f;
                    // The altar is set at ground height under the point 4 units ahead; if its
                    // prefab is not found, nothing is printed.
                    at.y = Vfx.GroundHeight(at);
                    Object.Instantiate(altarPrefab, at, Quaternion.LookRotation(-player.transform.forward));
                    terminal.AddString("An altar stands before you.");
                }
                break;

            default:
                terminal.AddString("rings, rings where, rings place, rings give <ring|all>, rings guardian <ring>, rings altar");
                break;
        }
    }

    private static bool Matches(RingDef def, string what) {
        // An empty name never matches. Otherwise the lowercased enum name must equal it, or the
        // lowercased display name must contain it; for example, 'speed' equals the enum name of
        // RingId.Speed.
        return what.Length > 0
               && (def.Id.ToString().ToLowerInvariant() == what
                   || def.Name.ToLowerInvariant().Contains(what));
    }

    // What is actually held and what is worn, from the same places the powers read them.
    private static string Status(Player player) {
        if (player == null) {
            return "Enter a world with a character first.";
        }

        var sb = new StringBuilder("Rings of Power:");
        HashSet<RingId> held = new();
        // Each ring is counted once in held, however many copies are carried.
        foreach (ItemDrop.ItemData item in player.GetInventory().GetAllItems()) {
            RingDef def = Rings.Of(item);
            if (def != null) {
                held.Add(def.Id);
            }
        }

        foreach (RingDef def in Rings.All) {
            // A held ring counts as worn when it is Controls.Worn or, for a weapon ring, while
            // Controls.FuryHeld is set; both come from the last Controls.Tick.
            string state = held.Contains(def.Id)
                ? Controls.Worn?.Id == def.Id || (def.Weapon && Controls.FuryHeld) ? "worn" : "carried"
                : "not carried";
            string origin = def.HasGuardian ? "; guarded in " + def.BiomeName : "; forged at the altar in the Ashlands";
            sb.Append($"\n  {def.Name}: {state}{origin}");
        }

        return sb.ToString();
    }
}
