using HarmonyLib;
using System;
using System.Collections.Generic;
using UnityEngine;

namespace RingsOfPower
{
	// The slow the ring of time lays on an enemy. It lasts a short pulse and is
	// renewed while the enemy stays in reach.
	public class SE_RingSlow : StatusEffect
	{
		public const float Pulse = 1.5f;

		public float m_factor = 0.3f;

		public override void Setup(Character character)
		{
			m_ttl = Pulse;
			// Read each time the slow is laid on: a setting of 30 gives 0.3 of normal speed.
			m_factor = Settings.SlowSpeed.Value / 100f;
			m_startEffects = SlowTime.EnemyLook();
			base.Setup(character);

			SlowTime.Hold(character, this);
		}

		public override void Stop()
		{
			SlowTime.Forget(m_character, this);
			base.Stop();
		}

		public override void OnDestroy()
		{
			SlowTime.Forget(m_character, this);
			base.OnDestroy();
		}

		public override void ModifySpeed(float baseSpeed, ref float speed,
			Character character, Vector3 dir)
		{
			speed *= m_factor;
		}
	}

	internal static class SlowTime
	{
		// Every this many seconds the enemies and shots round the wearer are slowed again.
		private const float PulseEvery = 0.5f;
		private static SE_RingSlow s_template;
		private static EffectList s_look = new EffectList();
		private static string s_lookNames;

		private static float s_nextPulse;
		private static readonly List<Character> s_near = new List<Character>();

		// The characters slowed on this machine, with the effect that slows them.
		private static readonly Dictionary<Character, SE_RingSlow> s_held = new Dictionary<Character, SE_RingSlow>();

		public static bool On { get; private set; }

		public static bool AnyHeld { get { return s_held.Count > 0; } }

		// A shot's speed and owner are private fields of the game's projectile.
		private static readonly AccessTools.FieldRef<Projectile, Vector3> s_shotVelocity;

		private static readonly AccessTools.FieldRef<Projectile, Character> s_shotOwner;

		private sealed class SlowedShot
		{
			public Projectile Shot;
			public float Factor;
			public float Until;
		}

		// The shots slowed, to be given their speed back when their time is up.
		private static readonly List<SlowedShot> s_shots = new List<SlowedShot>();

		public static void Register()
		{
			s_template = Statuses.Make<SE_RingSlow>("RoP_Slowed", "Slowed",
				"Time runs slowly for you.", RingId.Time);
		}

		private static AccessTools.FieldRef<Projectile, T> Field<T>(string name)
		{
			try
			{
				return AccessTools.FieldRefAccess<Projectile, T>(name);
			}
			catch(Exception e)
			{
				RingsPlugin.Log.LogWarning("Power of Time: shots cannot be slowed in this" +
					" game version (" + name + ": " + e.Message + ").");
				return null;
			}
		}

		public static void Toggle(Player player)
		{
			if(On)
			{
				TurnOff(player);
				return;
			}
			TurnOn(player);
		}

		private static void TurnOn(Player player)
		{
			On = true;
			// Zero, so the first pulse comes on the next Tick.
			s_nextPulse = 0f;
			player.GetSEMan().AddStatusEffect(Statuses.TimeOn, true, 0, 0f, -1);
			Effects.Play(Settings.SlowEffects.Value, player.transform.position,
				player.transform.rotation, null);
			Controls.Say(player, "Time slows round you");
			RingsPlugin.Log.LogInfo("Power of Time on: enemies within " +
				Settings.SlowRadius.Value.ToString("0") + " m at " +
				Settings.SlowSpeed.Value.ToString("0") + "% speed.");
		}

		public static void TurnOff(Player player)
		{
			if(!On)
			{
				return;
			}
			On = false;
			player.GetSEMan().RemoveStatusEffect(Statuses.TimeOn.NameHash());
			RingsPlugin.Log.LogInfo("Power of Time off.");
		}

		// Turns the power off and gives every slowed shot its speed back.
		public static void Reset()
		{
			On = false;
			foreach(SlowedShot slowed in s_shots)
			{
				Restore(slowed);
			}
			s_shots.Clear();
		}

		public static void Tick(Player player, bool worn)
		{
			if(On && (!worn || player.IsDead()))
			{
				TurnOff(player);
			}

			// A shot whose time is up, or that is gone, is given its speed back.
			for(int i = s_shots.Count - 1; i >= 0; i--)
			{
				SlowedShot slowed = s_shots[i];
				if(slowed.Shot == null || Time.time >= slowed.Until)
				{
					Restore(slowed);
					s_shots.RemoveAt(i);
				}
			}

			if(!On || Time.time < s_nextPulse)
			{
				return;
			}
			// Each pulse renews the 1.5 s slow, three times over its life, so it lasts while the
			// enemy stays in reach and ends within 1.5 s of its leaving.
			s_nextPulse = Time.time + PulseEvery;
			Pulse(player);
		}

		private static void Pulse(Player player)
		{
			Vector3 at = player.transform.position;
			float radius = Settings.SlowRadius.Value;
			bool bosses = Settings.SlowBosses.Value;

			// Looked for a little beyond the radius, since a character counts as in
			// reach once its edge is.
			s_near.Clear();
			Character.GetCharactersInRange(at, radius + 3f, s_near);
			foreach(Character c in s_near)
			{
				if(!Force.IsTarget(player, c, bosses) ||
					Vector3.Distance(c.transform.position, at) - c.GetRadius() > radius)
				{
					continue;
				}
				// A character this game owns takes the template itself; any other is
				// given it by its name's hash.
				if(c.IsOwner())
				{
					c.GetSEMan().AddStatusEffect(s_template, true, 0, 0f, -1);
				}
				else
				{
					c.GetSEMan().AddStatusEffect(s_template.NameHash(), true, 0, 0f, -1);
				}
			}
			s_near.Clear();

			if(!Settings.SlowProjectiles.Value || s_shotVelocity == null || s_shotOwner == null)
			{
				return;
			}
			float factor = Settings.SlowSpeed.Value / 100f;

			foreach(Projectile shot in UnityEngine.Object.FindObjectsByType<Projectile>(FindObjectsSortMode.None))
			{
				if(Vector3.Distance(shot.transform.position, at) > radius)
				{
					continue;
				}
				Character who = s_shotOwner(shot);
				if(Force.IsTarget(player, who, bosses))
				{
					// Matches the slow's pulse; a later pulse lengthens it through SlowShot.
					SlowShot(shot, factor, Time.time + SE_RingSlow.Pulse);
				}
			}
		}

		// The speed factor of a character: 1 unless it is slowed.
		public static float FactorOf(Character character)
		{
			// The count check skips the lookup while nobody is slowed.
			return s_held.Count > 0 && s_held.TryGetValue(character, out SE_RingSlow held)
				? held.m_factor
				: 1f;
		}

		internal static void Hold(Character character, SE_RingSlow effect)
		{
			if(character != null)
			{
				s_held[character] = effect;
			}
		}

		internal static void Forget(Character character, SE_RingSlow effect)
		{
			if(character == null)
			{
				return;
			}

			// Only the effect that is held lets the character go.
			if(s_held.TryGetValue(character, out SE_RingSlow held) && held == effect)
			{
				s_held.Remove(character);
				Tempo.Release(character);
			}
		}

		// A shot fired by a slowed character flies slowly for as long as its shooter is slowed.
		public static void OnShotFired(Projectile shot, Character owner)
		{
			if(s_held.Count == 0 || owner == null || !Settings.SlowProjectiles.Value)
			{
				return;
			}

			if(s_held.TryGetValue(owner, out SE_RingSlow held))
			{
				// At least half a second, so a shot fired as the slow ends is still slowed for a
				// moment.
				SlowShot(shot, held.m_factor, Time.time + Mathf.Max(0.5f, held.GetRemaningTime()));
			}
		}

		// Slows a shot's speed, gravity and life together, so that it flies the same
		// path only more slowly.
		private static void SlowShot(Projectile shot, float factor, float until)
		{
			// A factor of 0 could not be undone on restore, and one of 1 or more would not slow.
			if(s_shotVelocity == null || shot == null || factor <= 0f || factor >= 1f)
			{
				return;
			}

			// A shot already slowed only has its time lengthened.
			foreach(SlowedShot slowed in s_shots)
			{
				if(slowed.Shot == shot)
				{
					slowed.Until = Mathf.Max(slowed.Until, until);
					return;
				}
			}
			if(shot.GetVelocity() == Vector3.zero)
			{
				return;
			}
			ref Vector3 velocity = ref s_shotVelocity(shot);
			velocity *= factor;
			shot.m_gravity *= factor * factor;
			// Speed times f, gravity times f², life divided by f: the same path, flown over 1/f
			// the time. At 0.3 a 30 m/s shot flies at 9 m/s, feels 0.09 of its gravity, and a 2 s
			// life becomes about 6.7 s.
			shot.m_ttl /= factor;
			s_shots.Add(new SlowedShot
			{
				Shot = shot, Factor = factor, Until = until
			});
		}
		private static void Restore(SlowedShot slowed)
		{
			Projectile shot = slowed.Shot;
			if(s_shotVelocity == null || shot == null || shot.GetVelocity() == Vector3.zero)
			{
				return;
			}
			ref Vector3 velocity = ref s_shotVelocity(shot);
			// The exact inverse of SlowShot. A shot whose velocity is zero is left as it is.
			velocity /= slowed.Factor;
			shot.m_gravity /= slowed.Factor * slowed.Factor;
			shot.m_ttl *= slowed.Factor;
		}

		// The look a slowed enemy is given: the effects named in the settings, none,
		// or else the game's own Frost status effect's.
		internal static EffectList EnemyLook()
		{
			string names = Settings.SlowEnemyEffects.Value.Trim();
			// Built again only when the trimmed setting changes; s_lookNames starts null, so the
			// first call always builds.
			if(names == s_lookNames)
			{
				return s_look;
			}
			s_lookNames = names;
			if(string.Equals(names, "none", StringComparison.OrdinalIgnoreCase))
			{
				return s_look = new EffectList();
			}
			if(names.Length > 0)
			{
				return s_look = Effects.Worn(names);
			}
			StatusEffect frost = ObjectDB.instance != null
				? ObjectDB.instance.GetStatusEffect(SEMan.s_statusEffectFrost)
				: null;
			if(frost != null && frost.m_startEffects != null && frost.m_startEffects.HasEffects())
			{
				RingsPlugin.Log.LogInfo("Power of Time: slowed enemies wear the " +
					frost.m_startEffects.m_effectPrefabs.Length + " effect(s) of the game's '" +
					frost.name + "' status effect.");
				return s_look = frost.m_startEffects;
			}

			RingsPlugin.Log.LogWarning("Power of Time: the game's Frost status effect was not found, " +
				"so slowed enemies show nothing.");
			return s_look = new EffectList();
		}

		static SlowTime()
		{
			// Looked up once. If either field is missing, shots are never slowed, though enemies
			// still are.
			s_shotVelocity = Field<Vector3>("m_vel");
			s_shotOwner = Field<Character>("m_owner");
		}
	}
}
