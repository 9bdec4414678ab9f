/*
 * Defines the twenty craftable aura rings as data. Each AuraDef carries a palette, spark, glow and
 * gem colours, an accent style, dark and silver-band flags and a crafting recipe, and it derives
 * its item id, display names and localisation tokens from Key. AuraDefs makes every entry through
 * the Aura factory. The With and Silvered helpers and later field assignments then adjust each
 * entry in place before it lands in All.
 */
using System.Collections.Generic;
using UnityEngine;

namespace Auras
{
    internal enum AuraAccent { Sparks, Stars, Petals, Smoke, Radiance }

    internal sealed class AuraDef
    {
        public string Key = "";
        /// <summary>
        /// This is a two-entry default. Aura replaces it with main and second, and a few entries
        /// swap in longer palettes of three or eight colours.
        /// </summary>
        public Color[] Palette = { Color.white, Color.white };
        public Color Spark = Color.white;
        public Color Glow = Color.white;
        public Color Gem = Color.white;
        public AuraAccent Accent = AuraAccent.Sparks;
        public bool Dark;
        public bool SilverBand;
        public List<(string, int)> Recipe = new List<(string, int)>();

        /// <summary>
        /// Every derived string comes from Key. For example, Key "Golden" gives ItemId
        /// "SkaAuraRingGolden", NameToken "item_skaauraringgolden" and DescriptionToken
        /// "item_skaauraringgolden_description".
        /// </summary>
        public string ItemId => "SkaAuraRing" + Key;
        public string ItemName => Key + " Aura Ring";
        public string AuraName => Key + " Aura";
        /// <summary>
        /// Only the four listed keys take "an", so Emerald yields "A ring that wraps its wearer in
        /// an emerald aura." and Ruby gets "a ruby aura.". A new vowel-led key must be added to
        /// this list.
        /// </summary>
        public string Description => "A ring that wraps its wearer in "
            + (Key == "Emerald" || Key == "Amethyst" || Key == "Orange" || Key == "Indigo" ? "an " : "a ")
            + Key.ToLowerInvariant() + " aura.";

        public string NameToken => "item_" + ItemId.ToLowerInvariant();
        public string DescriptionToken => NameToken + "_description";
    }

    internal static class AuraDefs
    {
        private static Color Hex(uint rgb)
        {
            // Unpacks a 24-bit 0xRRGGBB value into opaque channels from 0 to 1, so 0xFF8000 gives
            // (1, 0.502, 0, 1). Any bits above the low 24 are dropped.
            return new Color(((rgb >> 16) & 0xFF) / 255f, ((rgb >> 8) & 0xFF) / 255f, (rgb & 0xFF) / 255f, 1f);
        }

        /// <summary>
        /// Glow and Gem both start as the main colour, and Spark takes its own value. Every recipe
        /// begins with 200 Coins and one SurtlingCore, followed by the colour-specific ingredients
        /// in the order passed.
        /// </summary>
        private static AuraDef Aura(string key, uint main, uint second, uint spark,
            params (string, int)[] colourIngredients)
        {
            var def = new AuraDef
            {
                Key = key,
                Palette = new[] { Hex(main), Hex(second) },
                Spark = Hex(spark),
                Glow = Hex(main),
                Gem = Hex(main),
            };
            def.Recipe.Add(("Coins", 200));
            def.Recipe.Add(("SurtlingCore", 1));
            def.Recipe.AddRange(colourIngredients);
            return def;
        }

        /// <summary>
        /// Silvered and With both mutate and return the same instance, so they can nest around Aura
        /// inside the array initialiser.
        /// </summary>
        private static AuraDef Silvered(AuraDef def)
        {
            def.SilverBand = true;
            return def;
        }

        private static AuraDef With(AuraDef def, AuraAccent accent)
        {
            def.Accent = accent;
            return def;
        }

        private static AuraDef[] Build()
        {
            AuraDef black = With(Aura("Black", 0x241236, 0x0C0612, 0xA050FF,
                ("Obsidian", 10), ("Coal", 10)), AuraAccent.Smoke);
            // The factory cannot express the changes black, rainbow and celestial need, so these
            // three are built first and adjusted field by field before joining the array.
            black.Dark = true;
            black.Glow = Hex(0x7A30D8);
            black.Gem = Hex(0x3A1870);
            black.SilverBand = true;

            AuraDef rainbow = Aura("Rainbow", 0xFF3040, 0xFF3040, 0xFFFFFF,
                ("Crystal", 5), ("AmberPearl", 5));
            rainbow.Palette = new[]
            {
                Hex(0xFF3040), Hex(0xFF9020), Hex(0xFFE030), Hex(0x40E860),
                Hex(0x30D0FF), Hex(0x4060FF), Hex(0xB050FF), Hex(0xFF40C0),
            };
            rainbow.Glow = Hex(0xE8C8FF);
            rainbow.Gem = Hex(0xF0F0FF);

            AuraDef celestial = With(Aura("Celestial", 0x8CA8FF, 0xFFD890, 0xFFFFFF,
                ("DragonTear", 1), ("Crystal", 5)), AuraAccent.Stars);
            celestial.Palette = new[] { Hex(0x8CA8FF), Hex(0xFFFFFF), Hex(0xFFD890) };
            celestial.Glow = Hex(0x7088FF);
            celestial.Gem = Hex(0xC8D4FF);
            celestial.SilverBand = true;

            return new[]
            {
                Aura("Golden", 0xFFC12E, 0xFFE9A0, 0xFFF4C8, ("Amber", 5)),
                Silvered(Aura("Silver", 0xC4CCEA, 0xFFFFFF, 0xFFFFFF, ("Silver", 2))),
                Aura("Emerald", 0x22E066, 0xA8FFC4, 0xD8FFE4, ("Guck", 5)),
                Aura("Ruby", 0xFF2A42, 0xFF8C98, 0xFFD0D4, ("Ruby", 3)),
                Aura("Amethyst", 0xB44DFF, 0xE4B0FF, 0xF4DCFF, ("Thistle", 10)),
                Aura("Sapphire", 0x2F6BFF, 0x90B8FF, 0xD4E4FF, ("Blueberries", 20)),
                Aura("Topaz", 0xFFA024, 0xFFD488, 0xFFECC8, ("Cloudberry", 10)),
                Aura("Turquoise", 0x28DCE8, 0xA8F8FF, 0xDCFCFF, ("FreezeGland", 5)),
                With(Aura("Rose", 0xFF6AB4, 0xFFC0DE, 0xFFE4F0, ("Raspberry", 20)), AuraAccent.Petals),
                Aura("Violet", 0x7C4CFF, 0xBCA4FF, 0xE0D4FF, ("GreydwarfEye", 20)),
                Aura("Cyan", 0x30C4FF, 0xA8E8FF, 0xDCF6FF, ("Crystal", 5)),
                Aura("Orange", 0xFF7418, 0xFFB880, 0xFFE0C4, ("Carrot", 10)),
                Aura("Indigo", 0x4838FF, 0x9088FF, 0xD0CCFF, ("MushroomBlue", 5)),
                Aura("Teal", 0x10D4A4, 0x80FFDC, 0xD0FFF0, ("Chitin", 10)),
                Aura("Magenta", 0xFF30D8, 0xFF98EC, 0xFFD4F8, ("Bloodbag", 5)),
                Aura("Lime", 0xA4FF18, 0xDCFF90, 0xF0FFD0, ("Ooze", 5)),
                Silvered(With(Aura("White", 0xFFFFFF, 0xD8E4FF, 0xFFFFFF, ("AmberPearl", 5)), AuraAccent.Radiance)),
                black,
                rainbow,
                celestial,
            };
        }

        /// <summary>
        /// All is built once by the static initialiser, and every reader shares the same AuraDef
        /// objects, so editing a field changes it for all of them.
        /// </summary>
        public static readonly AuraDef[] All = Build();
    }
}
