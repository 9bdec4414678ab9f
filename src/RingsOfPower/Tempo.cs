using System.Collections.Generic;
using UnityEngine;

namespace RingsOfPower
{
    /// <summary>
    /// The animation speed of each character: slowed by the Power of Time and by the bubbles of
    /// Stillness and Perception, and for the wearer of the Ring of Speed quickened while
    /// attacking. The character's own speed is kept so it can be given back.
    /// </summary>
    internal static class Tempo
    {
        private static readonly Dictionary<Character, (Animator animator, float speed)> s_changed =
            new Dictionary<Character, (Animator, float)>();

        private static float FactorOf(Character character)
        {
            float factor = SlowTime.FactorOf(character) * TimeField.AnimationFactor(character);
            // A bonus of 100 doubles the speed of the wearer's attacks.
            if (character == Player.m_localPlayer && character.InAttack() &&
                character.GetSEMan().HaveStatusEffect(Statuses.Speed.NameHash()))
                factor *= 1f + Settings.AttackSpeedBonus.Value / 100f;
            return factor;
        }

        public static void Before(Character character, Animator animator)
        {
            if (character == null || animator == null) return;
            float factor = FactorOf(character);
            if (factor == 1f)
            {
                Release(character);
                return;
            }
            if (!s_changed.TryGetValue(character, out var changed)) changed = (animator, animator.speed);
            s_changed[character] = changed;
            animator.speed = changed.speed * factor;
        }

        /// <summary>A character that died during the update is given its speed back.</summary>
        public static void After(Character character, Animator animator)
        {
            if (character != null && character.IsDead()) Release(character);
        }

        public static void Release(Character character)
        {
            if (!s_changed.TryGetValue(character, out var changed)) return;
            s_changed.Remove(character);
            if (changed.animator) changed.animator.speed = changed.speed;
        }

        /// <summary>Forgets the characters that are gone.</summary>
        public static void Tidy()
        {
            var gone = new List<Character>();
            foreach (var character in s_changed.Keys) if (!character) gone.Add(character);
            foreach (var character in gone) s_changed.Remove(character);
        }
    }
}
