/*
 * Registers the status effects the rings use with Jotunn and has the other powers register theirs.
 * SE_RingSpeed turns the speed settings into extra movement, a higher jump and softer falls.
 * Cooldowns keeps one icon-only effect per kind of recharge and re-adds it with a fresh length
 * whenever a recharge starts, so Statuses.Register must run before any Show or Clear call finds an
 * effect.
 */
using System;
using Jotunn.Entities;
using Jotunn.Managers;
using UnityEngine;
using UnityEngine.Rendering;

namespace RingsOfPower
{
	public class SE_RingSpeed : StatusEffect
	{
		public override void ModifySpeed(float baseSpeed, ref float speed, Character character, Vector3 dir)
		{
			// The bonus is a percentage of the base speed: with a base of 5 and a setting of 20, 1
			// is added.
			speed += baseSpeed * Settings.MoveBonus.Value / 100f;
		}

		// The jump's height grows with the setting, so its upward speed by its square root.
		public override void ModifyJump(Vector3 baseJump, ref Vector3 jump)
		{
			// Only an upward jump is changed.
			if(jump.y > 0f)
			{
				// A setting of 4 multiplies the upward speed by 2; a setting below 1 counts as 1,
				// so the jump is never lowered.
				jump.y *= Mathf.Sqrt(Mathf.Max(1f, Settings.JumpHeight.Value));
			}
		}

		public override void ModifyFallDamage(float baseDamage, ref float damage)
		{
			// The setting is taken off each fall's damage, which never drops below zero.
			damage = Mathf.Max(0f, damage - Settings.FallSoftening.Value);
		}
	}

	internal static class Statuses
	{
		/// <summary>
		/// A server without graphics has no device, so icons are left out there.
		/// </summary>
		internal static bool Headless => SystemInfo.graphicsDeviceType == GraphicsDeviceType.Null;
		public static SE_RingSpeed Speed;
		public static StatusEffect TimeOn;
		public static StatusEffect FlightOn, GravityOn, InvisibleOn, Seen, StillnessOn, PerceptionOn;

		public static void Register()
		{
			Speed = Make<SE_RingSpeed>("RoP_Speed", "Power of Speed",
				"You run, attack and jump as the wind.", RingId.Speed);
			TimeOn = Make<StatusEffect>("RoP_TimeOn", "Power of Time",
				"Time runs slowly for the enemies round you.", RingId.Time);
			TimeOn.m_stopMessage = "Time runs as it should again";
			FlightOn = Make<StatusEffect>("RoP_FlightOn", "Power of Flight", "You fly.", RingId.Flight);
			GravityOn = Make<StatusEffect>("RoP_GravityOn", "Power of Gravity", "The enemies round you are lifted into the air, helpless.", RingId.Gravity);
			InvisibleOn = Make<StatusEffect>("RoP_InvisibleOn", "Power of Invisibility",
				"Enemies do not see you.", RingId.Invisibility);
			Seen = Make<StatusEffect>("RoP_Seen", "Seen", "You have been seen.", RingId.Invisibility);
			// Seen swaps the ring icon for its own, except where there are no graphics.
			if (!Headless) Seen.m_icon = Icons.Seen();
			StillnessOn = Make<StatusEffect>("RoP_StillnessOn", "Power of Stillness",
				"The world stands still round you.", RingId.Stillness);
			PerceptionOn = Make<StatusEffect>("RoP_PerceptionOn", "Power of Perception",
				"The world slows round you.", RingId.Perception);

			// These classes register their own effects after the shared ones, several of them
			// through Make.
			SlowTime.Register();
			Protection.Register();
			Cooldowns.Register();
			Flight.Register();
			Levitation.Register();
		}

		// A status effect, registered with Jotunn; a headless server gives it no icon.
		public static T Make<T>(string prefabName, string shownName, string tooltip,
			RingId icon) where T : StatusEffect
		{
			T status = ScriptableObject.CreateInstance<T>();
			status.name = prefabName;
			status.m_name = shownName;
			status.m_tooltip = tooltip;
			status.m_icon = Headless ? null : Icons.For(icon);
			ItemManager.Instance.AddStatusEffect(new CustomStatusEffect(status, false));
			return status;
		}
	}

	// The icons that show what is recharging.
	internal static class Cooldowns
	{
		internal enum Kind
		{
			Force,
			Shield,
			Dash,
			Slam,
			Lightning,
			Meteor,
		}

		private static readonly System.Collections.Generic.Dictionary<Kind, StatusEffect> s_effects = new System.Collections.Generic.Dictionary<Kind, StatusEffect>();

		public static void Register()
		{
			Add(Kind.Force, "Power of Force", RingId.Force);
			Add(Kind.Shield, "Shield recharging", RingId.Protection);
			Add(Kind.Dash, "Dash", RingId.Speed);
			Add(Kind.Slam, "Slam", RingId.Speed);
			Add(Kind.Lightning, "Lightning", RingId.Fury);
			Add(Kind.Meteor, "Meteor", RingId.Fury);
		}

		private static void Add(Kind kind, string name, RingId icon)
		{
			// The prefab name comes from the kind, as in "RoP_Cooldown_Dash".
			StatusEffect effect = Statuses.Make<StatusEffect>("RoP_Cooldown_" + kind,
				name, name + " is recharging.", icon);
			effect.m_cooldownIcon = true;
			s_effects[kind] = effect;
		}

		// Shows the recharge for the given number of seconds; less than a second is not shown.
		public static void Show(Player player, Kind kind, float seconds)
		{
			// A kind with no registered effect, or a recharge of, say, 0.8 s, shows nothing.
			if(seconds < 1f || !s_effects.TryGetValue(kind, out StatusEffect effect))
			{
				return;
			}
			try
			{
				SEMan man = player.GetSEMan();
				// Any running copy is removed first, so the icon starts again with the new length
				// set on the shared effect.
				man.RemoveStatusEffect(effect.NameHash(), true);
				effect.m_ttl = seconds;
				man.AddStatusEffect(effect, true, 0, 0f, -1);
			}
			catch(Exception e)
			{
				RingsPlugin.Log.LogWarning("The " + kind + " recharge icon could not be shown: " + e.Message);
			}
		}

		public static void Clear(Player player, Kind kind)
		{
			if(s_effects.TryGetValue(kind, out StatusEffect effect))
			{
				player.GetSEMan().RemoveStatusEffect(effect.NameHash(), true);
			}
		}
	}
}
