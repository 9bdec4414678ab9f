/*
 * Gives the Protection ring a shield that absorbs a set amount of damage and then recharges.
 * SE_RingShield counts absorbed damage in m_taken against Capacity from settings and ends itself
 * once full. Protection.Tick keeps static state. It removes the shield while the ring is off or
 * the player is dead, keeping the damage already used. It treats a shield that vanished on its own
 * as broken and starts the recharge wait, then adds a fresh shield when the wait is over. Look
 * copies the game's shield effects once, and Flash briefly shows the bubble on hits when the
 * setting keeps it hidden.
 */
using UnityEngine;

namespace RingsOfPower
{
    public class SE_RingShield : StatusEffect
    {
        /// <summary>
        /// Damage absorbed so far. Tick carries it over when the shield is taken off.
        /// </summary>
        public float m_taken;

        public override void Setup(Character character)
        {
            // A zero time-to-live gives the effect no timed end, so it lasts until it is used up
            // or removed.
            m_ttl = 0f;
            base.Setup(character);
        }

        public static float Capacity
        {
            get { return Settings.ShieldHealth.Value; }
        }

        public EffectList m_hitEffects = new EffectList();
        public EffectList m_breakEffects = new EffectList();

        public override void OnDamaged(HitData hit, Character attacker)
        {
            float incoming = hit.GetTotalDamage();
            float left = Capacity - m_taken;
            if (incoming <= 0f || left <= 0f)
            {
                return;
            }

            // Example with Capacity 100 and m_taken 70, leaving 30. A hit of 20 is fully absorbed
            // (modifier 0, m_taken becomes 90). A hit of 50 gets modifier (50-30)/50 = 0.4, so 20
            // damage gets through and the shield is full.
            if (incoming <= left)
            {
                m_taken += incoming;
                hit.ApplyModifier(0f);
            }
            else
            {
                hit.ApplyModifier((incoming - left) / incoming);
                m_taken = Capacity;
            }

            if (m_character == null)
            {
                return;
            }
            Protection.Flash(m_character);
            if (m_hitEffects.HasEffects())
            {
                Quaternion rotation = hit.m_dir.sqrMagnitude > 0.0001f ?
                    Quaternion.LookRotation(-hit.m_dir) : Quaternion.identity;
                m_hitEffects.Create(hit.m_point, rotation, m_character.transform, 1f);
            }
        }

        public override bool IsDone()
        {
            // Returning true lets the status-effect manager remove the shield. Tick then sees it
            // gone and starts the recharge.
            if (m_taken >= Capacity)
            {
                if (m_character != null)
                {
                    m_breakEffects.Create(m_character.GetCenterPoint(), m_character.transform.rotation,
                        m_character.transform, m_character.GetRadius() * 2f);
                }
                return true;
            }
            return base.IsDone();
        }

        public override string GetIconText()
        {
            // Shows the remaining capacity rounded up and never below zero, so 12.2 left shows as
            // 13.
            return Mathf.CeilToInt(Mathf.Max(0f, Capacity - m_taken)).ToString();
        }
    }

    internal static class Protection
    {
        private const string ShieldBubble = "vfx_StaffShield";
        private const float FlashSeconds = 1f;

        private static SE_RingShield s_template;
        private static bool s_looked;
        private static bool s_up;
        private static float s_rechargeUntil;
        private static float s_carried;
        private static EffectList s_bubble;
        private static GameObject[] s_flash;
        private static float s_flashUntil;

        public static void Register()
        {
            s_template = Statuses.Make<SE_RingShield>("RoP_Shield", "Power of Protection",
                "A shield takes the hits meant for you.", RingId.Protection);
            s_template.m_stopMessage = "";
        }

        public static void Reset()
        {
            EndFlash();
            s_up = false;
            s_carried = 0f;
            s_rechargeUntil = 0f;
        }

        public static void Flash(Character character)
        {
            // When the setting is true, the bubble is always on as a start effect, so no flash is
            // needed. If no bubble was found, there is nothing to show.
            if (Settings.ShieldBubble.Value || s_bubble == null || !s_bubble.HasEffects())
            {
                return;
            }
            // Each hit pushes the end time further out, but only one bubble is created while one
            // is already showing.
            s_flashUntil = Time.time + FlashSeconds;
            if (s_flash != null)
            {
                return;
            }
            s_flash = s_bubble.Create(character.GetCenterPoint(), character.transform.rotation,
                character.transform, character.GetRadius() * 2f, -1, character.GetZDOID());
        }

        private static void EndFlash()
        {
            if (s_flash == null)
            {
                return;
            }
            foreach (GameObject effect in s_flash)
            {
                if (effect == null)
                {
                    continue;
                }
                ZNetView view = effect.GetComponent<ZNetView>();
                if (view != null && view.IsValid())
                {
                    // Taking ownership first lets this peer destroy the networked effect.
                    view.ClaimOwnership();
                    view.Destroy();
                }
                else
                {
                    Object.Destroy(effect);
                }
            }
            s_flash = null;
        }

        public static void Tick(Player player, bool worn)
        {
            if (s_flash != null && Time.time >= s_flashUntil)
            {
                EndFlash();
            }

            SEMan man = player.GetSEMan();
            SE_RingShield shield = man.GetStatusEffect(s_template.NameHash()) as SE_RingShield;

            if (!worn || player.IsDead())
            {
                EndFlash();
                if (shield != null)
                {
                    // Keeps the damage already taken, so taking the ring off and putting it back
                    // on does not refill the shield.
                    s_carried = shield.m_taken;
                    man.RemoveStatusEffect(s_template.NameHash(), true);
                }
                s_up = false;
                return;
            }

            if (shield != null)
            {
                s_up = true;
                return;
            }

            // The shield was up on the last tick and is gone now, even though the ring is still
            // worn, so it broke.
            if (s_up)
            {
                EndFlash();
                s_up = false;
                s_carried = 0f;
                float recharge = Settings.ShieldRecharge.Value;
                s_rechargeUntil = Time.time + recharge;
                Cooldowns.Show(player, Cooldowns.Kind.Shield, recharge);
                Controls.Say(player, "Your shield has broken");
                RingsPlugin.Log.LogInfo("Power of Protection: the shield broke; back in " + recharge.ToString("0") + " s.");
                return;
            }

            if (Time.time < s_rechargeUntil)
            {
                return;
            }

            Look();
            SE_RingShield fresh = man.AddStatusEffect(s_template) as SE_RingShield;
            if (fresh != null)
            {
                // At least one point of capacity always remains. For example, a carried 150 with
                // Capacity 100 gives m_taken 99, so the fresh shield does not end at once.
                fresh.m_taken = Mathf.Min(s_carried, SE_RingShield.Capacity - 1f);
                s_up = true;
                RingsPlugin.Log.LogInfo("Power of Protection: shield up, " +
                    (SE_RingShield.Capacity - fresh.m_taken).ToString("0") + " damage to go.");
            }
        }

        private static void Look()
        {
            if (s_looked)
            {
                return;
            }
            // The flag is set before searching, so the search runs only once even if nothing is
            // found.
            s_looked = true;

            SE_Shield found = null;
            if (ObjectDB.instance != null)
            {
                foreach (StatusEffect effect in ObjectDB.instance.m_StatusEffects)
                {
                    SE_Shield shield = effect as SE_Shield;
                    if (shield == null || !shield.m_startEffects.HasEffects())
                    {
                        continue;
                    }
                    // The first shield with start effects becomes the fallback. Any shield whose
                    // start effects hold the ShieldBubble prefab replaces it, and the last such
                    // shield wins.
                    if (found == null)
                    {
                        found = shield;
                    }
                    foreach (EffectList.EffectData data in shield.m_startEffects.m_effectPrefabs)
                    {
                        if (data.m_prefab != null && data.m_prefab.name == ShieldBubble)
                        {
                            found = shield;
                        }
                    }
                }
            }
            if (found == null)
            {
                RingsPlugin.Log.LogWarning("Power of Protection: the game's shield status effect was not found, so the shield has no look.");
                return;
            }

            s_template.m_hitEffects = found.m_hitEffects;
            s_template.m_breakEffects = found.m_breakEffects;
            s_bubble = found.m_startEffects;
            // With the bubble setting off, the shield starts with no visual, and s_bubble is kept
            // for Flash.
            s_template.m_startEffects = Settings.ShieldBubble.Value ? found.m_startEffects : new EffectList();
            RingsPlugin.Log.LogInfo("Power of Protection: looks taken from the game's '" + found.name +
                "'; bubble shown " + (Settings.ShieldBubble.Value ? "all the time" : "only when struck") + ".");
        }
    }
}
