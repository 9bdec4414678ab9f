using UnityEngine;

namespace RingsOfPower
{
    /// <summary>
    /// The Power of Storms: the ring's key calls a storm, then a clear sky, in turn; the other
    /// key gives the weather back to the game.
    /// </summary>
    internal static class Storms
    {
        private enum Sky { Natural, Storm, Clear }

        private static Sky s_sky;

        public static bool MistLifted => s_sky == Sky.Clear && Settings.ClearMist.Value;

        public static void Toggle(Player player)
        {
            s_sky = s_sky == Sky.Storm ? Sky.Clear : Sky.Storm;
            bool storm = s_sky == Sky.Storm;
            EnvMan.instance?.SetForceEnvironment(storm ? Settings.StormEnvironment.Value : Settings.ClearEnvironment.Value);
            Controls.Say(player, storm ? "A storm gathers" : "The sky clears");
        }

        public static void Natural(Player player)
        {
            if (s_sky == Sky.Natural) return;
            s_sky = Sky.Natural;
            EnvMan.instance?.SetForceEnvironment("");
            Controls.Say(player, "The weather is the game's again");
        }

        /// <summary>During the storm, lightning strikes round the player, StrikesPerMinute on average.</summary>
        public static void Tick(Player player)
        {
            if (s_sky != Sky.Storm || Random.value >= Settings.StrikesPerMinute.Value / 60f * Time.deltaTime) return;
            Vector2 offset = Random.insideUnitCircle * 40f;
            Vector3 at = player.transform.position + new Vector3(offset.x, 0f, offset.y);
            at.y = Vfx.GroundHeight(at);
            Bolt.Spawn(at + Vector3.up * 60f, at, 0.6f, 0.4f, Vfx.LightningBlue, 2f, 6f, 30f);
        }
    }
}
