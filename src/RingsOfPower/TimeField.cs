/*
 * Scales time for everything except players inside bubbles centred on players whose power, a Kind
 * stored as an int on their ZDO, is Stillness or Perception. Toggle, TurnOn, TurnOff and Tick
 * change and publish the local player's kind, while Update rebuilds the bubble list each frame
 * from every live player's ZDO and then refreshes effects, sounds and animators through Looks. At,
 * For, Within and ShotFactor turn a position into a factor from 0 to 1, the smallest over the
 * bubbles containing it, and the Harmony prefixes multiply deltaTime by that factor or skip an
 * update at 0. FixedUpdate pins or damps rigidbodies this client owns, and the shot and water
 * patches keep per-object records so their changes can be undone when the factor returns to 1.
 * When the bubble list empties, held bodies, effects and sounds are given back their saved state.
 */
using System.Collections.Generic;
using HarmonyLib;
using UnityEngine;

namespace RingsOfPower
{
  /* ---- Change any object's time within your field. ----
   *
   * A player toggles this power. While it is on, a bubble around that
   * player makes everything else - creatures, physics props,
   * projectiles, water, effects and sounds - run slowly (Perception) or
   * not at all (Stillness). Players are never touched.
   *
   * It works by scaling the deltaTime handed to things in the bubble.
   * A frozen rigidbody has its constraints swapped for FreezeAll and
   * gets its own back when it is let go.
   *
   * Only what this client owns is touched; each client reads every
   * player's toggled state from their ZDO and builds the same bubbles.
   */
  internal static class TimeField
  {
    /// <summary>
    /// None is 0, the value read when a ZDO has no entry; each member's int is what is stored on
    /// the ZDO, so reordering the members changes what other clients read.
    /// </summary>
    internal enum Kind { None, Stillness, Perception }

    /* Each player's power state, kept on their ZDO so every client sees it. */
    internal static readonly int s_kindKey = "RoP_TimeField".GetStableHashCode();
    /// <summary>
    /// Rebuilt from scratch by Update each frame; its count being zero is used throughout as the
    /// quick test for nothing to do.
    /// </summary>
    private static readonly List<Bubble> s_bubbles = new List<Bubble>();
    /// <summary>
    /// Reads a character's private network view; used here to reach players' ZDOs.
    /// </summary>
    private static readonly AccessTools.FieldRef<Character, ZNetView> s_view = AccessTools.FieldRefAccess<Character, ZNetView>("m_nview");

    /* The character an AI drives. */
    private static readonly AccessTools.FieldRef<BaseAI, Character> s_mind = AccessTools.FieldRefAccess<BaseAI, Character>("m_character");

    /* Frozen things.
     *
     * Rigidbody.constraints is swapped while this power holds a body
     * and put back when it no longer does. (A kinematic object is not
     * touched.) */
    private sealed class HeldBody
    {
      public Rigidbody Body;
      public RigidbodyConstraints Constraints;   /* to give back */
      public bool Frozen;                        /* being held now */

      /* Kept only while a body is frozen: the velocity it came in with,
       * so letting it go gives it back. */
      public Vector3 Velocity;
      /// <summary>
      /// Angular counterpart of Velocity, stored at full speed in the same way.
      /// </summary>
      public Vector3 Spin;
      public float Applied = 1f;                 /* still being given this much */
    }

    /// <summary>
    /// Creatures this client owns that are in a bubble, each with its rigidbody and the constraints
    /// to give back; entries go when the creature leaves every bubble or is destroyed.
    /// </summary>
    private static readonly Dictionary<Character, HeldBody> s_creatures = new Dictionary<Character, HeldBody>();
    /// <summary>
    /// Loose bodies found by FindBodies; unlike creatures they also carry the velocity scale they
    /// are currently given.
    /// </summary>
    private static readonly Dictionary<Rigidbody, HeldBody> s_bodies = new Dictionary<Rigidbody, HeldBody>();
    /// <summary>
    /// Scratch lists for removals, since a dictionary cannot change while it is enumerated; kept as
    /// fields so each step does not allocate.
    /// </summary>
    private static readonly List<Character> s_creatureGone = new List<Character>();
    private static readonly List<Rigidbody> s_bodyGone = new List<Rigidbody>();

    /// <summary>
    /// One buffer shared by every sphere query; colliders beyond 1024 in one sphere are not seen in
    /// that scan.
    /// </summary>
    private static readonly Collider[] s_hits = new Collider[1024];
    /// <summary>
    /// Time.time at which the next scan for loose bodies may run.
    /// </summary>
    private static float s_nextScan;

    /* Projectiles.
     *
     * Their flight runs in their own FixedUpdate: while a shot is inside
     * the field its velocity is scaled by the factor and its drop by the
     * factor squared, and put back when it is not. */
    private sealed class HeldShot
    {
      public float Applied = 1f;                 /* still being given this much */
    }

    /// <summary>
    /// Shots currently slowed, each with the factor its velocity and gravity were last scaled by.
    /// </summary>
    private static readonly Dictionary<Projectile, HeldShot> s_shots = new Dictionary<Projectile, HeldShot>();
    /// <summary>
    /// Private fields of Projectile: its velocity, rescaled in place by reference, and the
    /// character that fired it.
    /// </summary>
    private static readonly AccessTools.FieldRef<Projectile, Vector3> s_shotVelocity = AccessTools.FieldRefAccess<Projectile, Vector3>("m_vel");
    private static readonly AccessTools.FieldRef<Projectile, Character> s_shotOwner = AccessTools.FieldRefAccess<Projectile, Character>("m_owner");
    /// <summary>
    /// Throttles TidyShots to once every five seconds.
    /// </summary>
    private static float s_nextShotTidy;

    /* Water.
     *
     * WaterVolume's waves run off a shared global clock; a slowed volume
     * keeps its own clock and writes that to its material instead. */
    private sealed class HeldWater
    {
      public float Time;                         /* the wave clock to register */
      public float LastGlobal;                   /* the global clock it last read */
    }

    /// <summary>
    /// Volumes whose wave clock is held apart from the global one, from the first frame they are
    /// slowed until they have caught up again.
    /// </summary>
    private static readonly Dictionary<WaterVolume, HeldWater> s_water = new Dictionary<WaterVolume, HeldWater>();
    /// <summary>
    /// The static wave clock read through reflection; if the field is not found this is null and
    /// the water patch leaves every volume to the game.
    /// </summary>
    private static readonly System.Reflection.FieldInfo s_waterTime = AccessTools.Field(typeof(WaterVolume), "s_waterTime");
    private static readonly int s_waterTimeId = Shader.PropertyToID("_WaterTime");

    /// <summary>
    /// Factor is 0 for Stillness and 0.01 to 0.99 for Perception; Bosses says whether characters
    /// reporting IsBoss are slowed by it.
    /// </summary>
    private struct Bubble { public Vector3 Centre; public float Radius; public float Factor; public bool Bosses; }

    /// <summary>
    /// Only the local player's kind; other players' kinds are read from their ZDOs.
    /// </summary>
    public static Kind LocalKind { get; private set; }
    /// <summary>
    /// True while any player, this one or another, has a bubble this frame.
    /// </summary>
    public static bool Active { get { return s_bubbles.Count > 0; } }

    /* Turns the local player's power of the given kind on, or off if it
     * is already on. */
    public static void Toggle(Player player, Kind kind)
    {
      // The same kind again turns it off with a message; a different kind goes through TurnOn,
      // which drops the old one first. Example: with Stillness on, toggling Perception leaves
      // Perception on and Stillness off.
      if (LocalKind == kind) { TurnOff(player, true); return; }
      TurnOn(player, kind);
    }

    private static void TurnOn(Player player, Kind kind)
    {
      /* Only one runs at once. */
      if (LocalKind != Kind.None) TurnOff(player, false);
      LocalKind = kind;
      // Write only takes effect when this client owns the player's view; otherwise LocalKind
      // changes but the ZDO does not.
      Write(player);

      bool still = kind == Kind.Stillness;
      player.GetSEMan().AddStatusEffect(
        still ? Statuses.StillnessOn : Statuses.PerceptionOn, true);

      Effects.Play(still ? Settings.StillEffects.Value : Settings.PerceptionEffects.Value, player.transform.position, player.transform.rotation, null);

      Controls.Say(player, still ? "Time stands still round you" : "The world slows to a crawl round you");

      // The log reads the settings as they are now; radius and speed are read again each frame by
      // Update, so later changes apply without a new toggle.
      RingsPlugin.Log.LogInfo(
        still
          ? "Power of Stillness on: time stopped within " + Settings.StillRadius.Value.ToString("0") + " m of you" +
            (Settings.StillBosses.Value ? "" : ", bosses excepted") + "."
          : "Power of Perception on: time at " + Settings.PerceptionSpeed.Value.ToString("0.#") + "% within " +
            Settings.PerceptionRadius.Value.ToString("0") + " m of you" +
            (Settings.PerceptionBosses.Value ? "" : ", bosses excepted") + ".");
    }

    /* Off for this client's player. Other clients see the cleared ZDO
     * value and drop the bubble themselves. */
    public static void TurnOff(Player player, bool say)
    {
      // With no power on this returns at once, so a second TurnOff neither logs nor touches the
      // status effect.
      if (LocalKind == Kind.None) return;
      // Kept so the right status effect is removed after LocalKind is cleared.
      Kind was = LocalKind;
      LocalKind = Kind.None;
      Write(player);

      player.GetSEMan().RemoveStatusEffect((was == Kind.Stillness ? Statuses.StillnessOn : Statuses.PerceptionOn).NameHash(), true);
      // say is false when switching kinds or dying, so the message shows for a deliberate stop or
      // a lost ring.
      if (say) Controls.Say(player, "Time runs as it should again");

      RingsPlugin.Log.LogInfo("Power of " + was + " off.");
    }

    public static void Reset()
    {
      // Clears only the local state; the ZDO and status effect are left as they are, and the next
      // Tick writes None to the ZDO.
      LocalKind = Kind.None;
    }

    /* Drops a power whose ring is gone or whose player died. */
    public static void Tick(Player player, bool hasStillness, bool hasPerception)
    {
      // Each kind is checked on its own; a power is dropped when its ring is missing or the player
      // is dead.
      if (LocalKind == Kind.Stillness && (!hasStillness || player.IsDead()))
      {
        TurnOff(player, !player.IsDead());     /* a line dropped under them is news; dying is not */
      }
      if (LocalKind == Kind.Perception && (!hasPerception || player.IsDead()))
      {
        TurnOff(player, !player.IsDead());
      }

      // Called every tick, so the ZDO follows LocalKind even when an earlier Write was skipped
      // because this client did not own the view then.
      Write(player);
    }

    private static void Write(Player player)
    {
      ZNetView nview = s_view(player);
      // Only the owner may change the ZDO; on other clients, or before the view is ready, this
      // does nothing.
      if (nview == null || !nview.IsValid() || !nview.IsOwner()) return;

      ZDO zdo = nview.GetZDO();
      int want = (int)LocalKind;

      // Compared first so an unchanged value is not set again on every tick.
      if (zdo.GetInt(s_kindKey, 0) != want) zdo.Set(s_kindKey, want);
    }

    /* ---------------------------------------------------- */
    /* once a frame                                          */
    /* ---------------------------------------------------- */

    /* Rebuilds the bubbles from every player's state. */
    public static void Update()
    {
      // Cleared every frame, so a player who turns off, dies or leaves is gone from the bubbles at
      // once.
      s_bubbles.Clear();

      // With no network instance the list stays empty, and everything below treats the world as
      // running at full speed.
      if (ZNet.instance != null)
      {
        foreach (Player player in Player.GetAllPlayers())
        {
          if (player == null || player.IsDead()) continue;    /* a body has nothing to say */
          ZNetView view = s_view(player);
          if (view == null || !view.IsValid()) continue;

          // An unknown int is cast to Kind without a check and simply matches neither branch.
          Kind kind = (Kind)view.GetZDO().GetInt(s_kindKey, 0);

          if (kind == Kind.Stillness)
          {
            // Stillness has factor 0, which the patches treat as skipping an update outright.
            s_bubbles.Add(new Bubble { Centre = player.transform.position, Radius = Settings.StillRadius.Value, Factor = 0f, Bosses = Settings.StillBosses.Value });
          }
          else if (kind == Kind.Perception)
          {
            // Example: a setting of 25 gives 0.25; 0 becomes 0.01 and 100 becomes 0.99.
            float speed = Mathf.Clamp(Settings.PerceptionSpeed.Value / 100f, 0.01f, 0.99f);   /* clear of 1, or there is nothing */
            s_bubbles.Add(new Bubble { Centre = player.transform.position, Radius = Settings.PerceptionRadius.Value, Factor = speed, Bosses = Settings.PerceptionBosses.Value });
          }
        }
      }

      // Run after the bubbles are rebuilt so effects and sounds see this frame's bubbles.
      Looks.Update();
    }

    /* The smallest factor of any bubble the point is in, or full speed
     * where it is in none. */
    public static float At(Vector3 point, bool boss = false)
    {
      // Starts at full speed, so a point in no bubble gives 1. Example: inside a 0.25 Perception
      // bubble and a Stillness bubble gives 0; inside only the first gives 0.25.
      float slowest = 1f;
      foreach (Bubble bubble in s_bubbles)
      {
        // A boss is counted only by bubbles whose setting allows bosses.
        if (boss && !bubble.Bosses) continue;
        // Squared distances avoid a square root; a point exactly on the radius counts as inside.
        if ((point - bubble.Centre).sqrMagnitude > bubble.Radius * bubble.Radius) continue;
        if (bubble.Factor < slowest) slowest = bubble.Factor;
      }
      return slowest;
    }

    public static float For(Character character)
    {
      if (s_bubbles.Count == 0 || character == null || character.IsPlayer()) return 1f;   /* a player is never touched */
      return At(character.transform.position, character.IsBoss());
    }

    /* The same question asked of a box rather than one point. */
    private static float Within(Bounds bounds)
    {
      // Unlike At it ignores the boss setting; water is its only caller.
      float slowest = 1f;
      foreach (Bubble bubble in s_bubbles)
      {
        // SqrDistance is 0 when the centre is inside the box, so a surface much larger than the
        // bubble is still slowed when the bubble sits on it.
        if (bounds.SqrDistance(bubble.Centre) > bubble.Radius * bubble.Radius) continue;
        if (bubble.Factor < slowest) slowest = bubble.Factor;
      }
      return slowest;
    }

    private static bool Near(Vector3 point, float distance)
    {
      foreach (Bubble bubble in s_bubbles)
      {
        // Example: a 20 m bubble and a distance of 60 give a reach of 80 m from its centre.
        float reach = bubble.Radius + distance;
        if ((point - bubble.Centre).sqrMagnitude <= reach * reach) return true;
      }
      return false;
    }

    private static float FactorOf(IMonoUpdater item)
    {
      // The != null checks are Unity's test for a destroyed object; a destroyed or unlisted
      // updater runs at full speed.
      if (item is Character character) return character != null ? For(character) : 1f;
      // Area effects, fish and birds are judged by position alone, with no boss check.
      if (item is Aoe aoe) return aoe != null ? At(aoe.transform.position) : 1f;
      if (item is Fish fish) return fish != null ? At(fish.transform.position) : 1f;
      if (item is RandomFlyingBird bird) return bird != null ? At(bird.transform.position) : 1f;
      return 1f;
    }

    public static float AnimationFactor(Character character)
    {
      // Gives 1 for a character this client does not own, and otherwise the character's factor.
      if (s_bubbles.Count == 0 || character == null || !character.IsOwner()) return 1f;
      return For(character);
    }

    /* ---------------------------------------------------- */
    /* physics                                               */
    /* ---------------------------------------------------- */

    public static void FixedUpdate()
    {
      // With no bubbles, held creatures and bodies are given back once and the dictionaries
      // emptied, so later steps return here straight away.
      if (s_bubbles.Count == 0)
      {
        if (s_creatures.Count > 0 || s_bodies.Count > 0) ReleaseAll();
        return;
      }

      Creatures();
      // Finding new bodies costs a physics query per bubble, so it runs every quarter second;
      // bodies already found are updated on every step.
      if (Time.time >= s_nextScan)
      {
        s_nextScan = Time.time + 0.25f;
        FindBodies();
      }
      Bodies();
    }

    private static void Creatures()
    {
      foreach (Character character in Character.GetAllCharacters())
      {
        // Only non-player characters whose physics this client owns are touched.
        if (character == null || character.IsPlayer() || !character.IsOwner()) continue;
        float factor = For(character);

        s_creatures.TryGetValue(character, out HeldBody held);
        // Out of every bubble: frozen constraints are given back and tracking stops.
        if (factor >= 1f)
        {
          if (held != null)
          {
            Unpin(held);
            s_creatures.Remove(character);
          }
          continue;
        }

        if (held == null)
        {
          // A creature without a rigidbody is not tracked, so it is looked up again on later
          // steps.
          Rigidbody found = character.GetComponent<Rigidbody>();
          if (found == null) continue;
          s_creatures[character] = held = new HeldBody { Body = found, Constraints = found.constraints };
        }

        Rigidbody body = held.Body;
        // A kinematic body stays tracked but is neither frozen nor damped.
        if (body == null || body.isKinematic) continue;

        // Factor 0 freezes the body: FreezeAll plus zero velocity on each step holds it where it
        // is.
        if (factor <= 0f)
        {
          // Constraints are captured at freeze time, so any that changed since tracking began are
          // the ones given back.
          if (!held.Frozen)
          {
            held.Constraints = body.constraints;
            held.Frozen = true;
          }
          body.constraints = RigidbodyConstraints.FreezeAll;
          body.linearVelocity = Vector3.zero;
          body.angularVelocity = Vector3.zero;
        }
        else
        {
          // A slowed creature is not frozen, so one moving from Stillness into Perception gets its
          // constraints back first.
          Unpin(held);
          if (body.useGravity && !character.IsOnGround())
          {
            // Pushing up with (1 - f²) g leaves f² g, the drop a fall shows when watched at speed
            // f. Example: f 0.5 pushes up with 0.75 g, leaving 0.25 g.
            body.AddForce(Physics.gravity * -(1f - factor * factor), ForceMode.Acceleration);
          }
        }
      }

      s_creatureGone.Clear();
      // A destroyed creature compares equal to null under Unity's rules but is still a key, so it
      // can be found and removed.
      foreach (var held in s_creatures) if (held.Key == null) s_creatureGone.Add(held.Key);
      foreach (Character character in s_creatureGone) s_creatures.Remove(character);
    }

    private static void Unpin(HeldBody held)
    {
      // Returns early for a body that is not frozen, so calling it each step restores constraints
      // only once.
      if (!held.Frozen) return;
      held.Frozen = false;
      if (held.Body != null) held.Body.constraints = held.Constraints;
    }

    /* Loose bodies in a bubble that this client owns - not creatures,
     * ships or carts. */
    private static void FindBodies()
    {
      foreach (Bubble bubble in s_bubbles)
      {
        // Layer mask -1 checks every layer, and triggers are left out.
        int count = Physics.OverlapSphereNonAlloc(bubble.Centre, bubble.Radius, s_hits, -1, QueryTriggerInteraction.Ignore);
        for (int i = 0; i < count; i++)
        {
          // attachedRigidbody is null for static colliders, which are skipped.
          Rigidbody body = s_hits[i].attachedRigidbody;
          if (body == null || body.isKinematic || s_bodies.ContainsKey(body)) continue;
          // Characters are handled by Creatures; ships and carts are left to run.
          if (body.GetComponentInParent<Character>() != null) continue;
          if (body.GetComponentInParent<Ship>() != null) continue;
          if (body.GetComponentInParent<Vagon>() != null) continue;

          ZNetView view = body.GetComponentInParent<ZNetView>();
          // A body with no network view is taken; one with a view is taken only while this client
          // owns it.
          if (view != null && (!view.IsValid() || !view.IsOwner())) continue;

          // No velocity is recorded here; Applied starts at 1, the scale the body has on entry.
          s_bodies[body] = new HeldBody { Body = body, Constraints = body.constraints };
        }
      }
    }

    private static void Bodies()
    {
      s_bodyGone.Clear();
      foreach (var pair in s_bodies)
      {
        Rigidbody body = pair.Key;
        HeldBody held = pair.Value;
        // Destroyed bodies are dropped; now kinematic ones get their constraints back through
        // Free first, so they move again once they are not kinematic.
        if (body == null || body.isKinematic)
        {
          Free(held);
          s_bodyGone.Add(body);
          continue;
        }

        // No boss check: loose bodies are judged only by position.
        float factor = At(body.position);
        if (factor <= 0f)
        {
          if (!held.Frozen)
          {
            // Dividing by Applied undoes the current slowing, so the stored velocity is the
            // full-speed one. Example: a body slowed to 0.5 moving at 2 m/s is stored as 4 m/s.
            held.Velocity = body.linearVelocity / held.Applied;
            held.Spin = body.angularVelocity / held.Applied;
            held.Constraints = body.constraints;
            held.Frozen = true;
            body.constraints = RigidbodyConstraints.FreezeAll;
          }
          body.linearVelocity = Vector3.zero;
          body.angularVelocity = Vector3.zero;
        }
        else if (factor < 1f)
        {
          if (held.Frozen)
          {
            held.Frozen = false;
            body.constraints = held.Constraints;
            // Leaving Stillness for a slowed area resumes at the stored full-speed velocity times
            // the new factor.
            body.linearVelocity = held.Velocity * factor;
            body.angularVelocity = held.Spin * factor;
            held.Applied = factor;
          }
          else if (!Mathf.Approximately(factor, held.Applied))
          {
            // Only the change of factor is applied to the current velocity, so speed picked up
            // from other forces is kept. Example: Applied 0.5 and factor 0.25 halve the current
            // velocity.
            float ratio = factor / held.Applied;
            body.linearVelocity *= ratio;
            body.angularVelocity *= ratio;
            held.Applied = factor;
          }
          // Sleeping bodies are skipped so the force does not wake them.
          if (body.useGravity && !body.IsSleeping())
          {
            body.AddForce(Physics.gravity * -(1f - factor * factor), ForceMode.Acceleration);
          }
        }
        else
        {
          // Back at full speed: velocity and constraints are given back and the body is dropped.
          Free(held);
          s_bodyGone.Add(body);
        }
      }
      foreach (Rigidbody body in s_bodyGone) s_bodies.Remove(body);
    }

    private static void Free(HeldBody held)
    {
      Rigidbody body = held.Body;
      if (body == null) return;

      // A frozen body gets its stored full-speed velocity back, unless it turned kinematic
      // meanwhile.
      if (held.Frozen)
      {
        body.constraints = held.Constraints;
        if (!body.isKinematic)
        {
          body.linearVelocity = held.Velocity;
          body.angularVelocity = held.Spin;
        }
      }
      else if (!body.isKinematic && held.Applied > 0f && held.Applied < 1f)
      {
        // The range check keeps a division by 0 out and skips bodies at full speed. Example:
        // Applied 0.25 turns 1 m/s into 4 m/s.
        body.linearVelocity /= held.Applied;
        body.angularVelocity /= held.Applied;
      }
      held.Frozen = false;
      held.Applied = 1f;
    }

    private static void ReleaseAll()
    {
      // Creatures only have constraints to give back; bodies also get their velocity back through
      // Free.
      foreach (HeldBody held in s_creatures.Values) Unpin(held);
      s_creatures.Clear();
      foreach (HeldBody held in s_bodies.Values) Free(held);
      s_bodies.Clear();
    }

    private static float ShotFactor(Projectile shot)
    {
      // A shot with no owner is treated as not a player's.
      Character owner = s_shotOwner(shot);
      bool players = owner != null && owner.IsPlayer();
      Vector3 point = shot.transform.position;

      float slowest = 1f;
      foreach (Bubble bubble in s_bubbles)
      {
        // A factor of 0 marks a Stillness bubble, which picks which setting applies to player
        // shots.
        bool stillness = bubble.Factor <= 0f;
        // Player shots skip a bubble whose kind's setting is off, so one shot can be slowed by one
        // kind of bubble and not the other.
        if (players && !(stillness ? Settings.StillPlayerShots.Value : Settings.PerceptionPlayerShots.Value)) continue;
        if ((point - bubble.Centre).sqrMagnitude > bubble.Radius * bubble.Radius) continue;
        if (bubble.Factor < slowest) slowest = bubble.Factor;
      }
      return slowest;
    }

    private static void TidyShots()
    {
      // Runs at most every five seconds, and only when a shot is first recorded, its only caller.
      if (Time.time < s_nextShotTidy) return;
      s_nextShotTidy = Time.time + 5f;

      List<Projectile> gone = new List<Projectile>();
      // Destroyed shots still key the dictionary; they are collected first since it cannot change
      // while enumerated.
      foreach (Projectile shot in s_shots.Keys) if (shot == null) gone.Add(shot);
      foreach (Projectile shot in gone) s_shots.Remove(shot);
    }

    /* Particle systems, animators and sounds near enough to a bubble,
     * refreshed every half second. Anything on a player is left alone,
     * and animators on characters are handled with their character. */
    private static class Looks
    {
      private const float Every = 0.5f;
      /// <summary>
      /// How close, in metres past a bubble's edge, the camera must be for effects to be changed at
      /// all.
      /// </summary>
      private const float CameraReach = 60f;
      private static float s_next;
      /// <summary>
      /// Each maps an object to the value it had before it was slowed, which is the one given back.
      /// </summary>
      private static readonly Dictionary<ParticleSystem, float> s_particles = new Dictionary<ParticleSystem, float>();
      private static readonly Dictionary<Animator, float> s_animators = new Dictionary<Animator, float>();
      private static readonly Dictionary<AudioSource, float> s_sounds = new Dictionary<AudioSource, float>();
      private static readonly HashSet<AudioSource> s_paused = new HashSet<AudioSource>();           /* paused by this, not by anything else */
      /// <summary>
      /// Instance ID to whether the object sits under a Player or Character, so the parent search
      /// runs once per object.
      /// </summary>
      private static readonly Dictionary<int, bool> s_onPlayer = new Dictionary<int, bool>();
      private static readonly Dictionary<int, bool> s_onCharacter = new Dictionary<int, bool>();

      public static void Update()
      {
        // Computed before the early returns so restoring happens when bubbles end or the camera
        // moves away.
        bool holdingAny = s_particles.Count > 0 || s_animators.Count > 0 || s_sounds.Count > 0;

        if (s_bubbles.Count == 0)
        {
          if (holdingAny) RestoreAll();
          return;
        }
        // The scene searches below run only every half second; between passes values stay as last
        // set.
        if (Time.time < s_next) return;
        s_next = Time.time + Every;

        Camera camera = Utils.GetMainCamera();                    /* this client's - a dedicated server has none */
        if (camera == null) return;
        // Far from every bubble nothing held would be seen slowing, so all is put back instead of
        // searched.
        if (!Near(camera.transform.position, CameraReach))
        {
          if (holdingAny) RestoreAll();
          return;
        }

        foreach (ParticleSystem system in Object.FindObjectsByType<ParticleSystem>(FindObjectsInactive.Exclude, FindObjectsSortMode.None))
        {
          // Particles on a player keep their speed.
          if (OnPlayer(system)) continue;
          float factor = At(system.transform.position);

          bool holding = s_particles.TryGetValue(system, out float speed);
          if (factor >= 1f)
          {
            if (holding)
            {
              Speed(system, speed);
              s_particles.Remove(system);
            }
            continue;
          }
          // The original speed is saved only the first time, so later passes multiply from it
          // rather than compounding. Example: speed 2 in a 0.25 bubble is set to 0.5 on every
          // pass.
          if (!holding) s_particles[system] = speed = system.main.simulationSpeed;
          Speed(system, speed * factor);
        }

        foreach (Animator animator in Object.FindObjectsByType<Animator>(FindObjectsInactive.Exclude, FindObjectsSortMode.None))
        {
          if (OnCharacter(animator)) continue;
          float factor = At(animator.transform.position);

          bool holding = s_animators.TryGetValue(animator, out float speed);
          if (factor >= 1f)
          {
            if (holding)
            {
              animator.speed = speed;
              s_animators.Remove(animator);
            }
            continue;
          }
          if (!holding) s_animators[animator] = speed = animator.speed;
          animator.speed = speed * factor;
        }

        /* Sounds are pitched down as they are slowed, and paused where
         * time stands still. */
        if (Settings.SlowSounds.Value)
        {
          foreach (AudioSource sound in Object.FindObjectsByType<AudioSource>(FindObjectsInactive.Exclude, FindObjectsSortMode.None))
          {
            if (sound.spatialBlend < 0.5f) continue;              /* a 2D mix or the music is left alone */
            if (OnPlayer(sound)) continue;
            float factor = At(sound.transform.position);

            bool holding = s_sounds.TryGetValue(sound, out float pitch);
            if (factor >= 1f)
            {
              if (holding)
              {
                Restore(sound, pitch);
                s_sounds.Remove(sound);
              }
              continue;
            }
            // The original pitch is saved once, as with particles.
            if (!holding) s_sounds[sound] = pitch = sound.pitch;

            if (factor <= 0f)
            {
              if (sound.isPlaying)
              {
                sound.Pause();
                s_paused.Add(sound);
              }
              continue;
            }
            // Leaving Stillness for a slowed area resumes a sound this code paused, then pitches
            // it. Example: pitch 1 at factor 0.25 gives 0.25; the floor of 0.05 holds for very
            // small factors.
            if (s_paused.Remove(sound)) sound.UnPause();
            sound.pitch = Mathf.Max(0.05f, pitch * factor);
          }
        }

        // Runs only on passes that searched, dropping destroyed objects.
        Tidy();
      }

      private static void Speed(ParticleSystem system, float speed)
      {
        // MainModule is a struct that forwards to its system, so setting it on a copy still
        // changes the particles.
        ParticleSystem.MainModule main = system.main;
        main.simulationSpeed = speed;
      }

      private static void Restore(AudioSource sound, float pitch)
      {
        sound.pitch = pitch;
        if (s_paused.Remove(sound)) sound.UnPause();
      }

      private static bool OnPlayer(Component thing)
      {
        int id = thing.GetInstanceID();
        if (!s_onPlayer.TryGetValue(id, out bool yes)) s_onPlayer[id] = yes = thing.GetComponentInParent<Player>() != null;
        return yes;
      }

      private static bool OnCharacter(Component thing)
      {
        int id = thing.GetInstanceID();
        if (!s_onCharacter.TryGetValue(id, out bool yes)) s_onCharacter[id] = yes = thing.GetComponentInParent<Character>() != null;
        return yes;
      }

      /* Puts every effect still held back to what it was. */
      private static void RestoreAll()
      {
        foreach (var held in s_particles) if (held.Key != null) Speed(held.Key, held.Value);
        foreach (var held in s_animators) if (held.Key != null) held.Key.speed = held.Value;
        foreach (var held in s_sounds) if (held.Key != null) Restore(held.Key, held.Value);
        s_particles.Clear();
        s_animators.Clear();
        s_sounds.Clear();
        s_paused.Clear();
      }

      private static void Tidy()
      {
        RemoveGone(s_particles);
        RemoveGone(s_animators);
        RemoveGone(s_sounds);
        s_paused.RemoveWhere(sound => sound == null);   /* as RemoveGone, but over what pausing kept */

        // The caches are emptied past 20000 entries so they do not grow without end; entries are
        // simply looked up again.
        if (s_onPlayer.Count > 20000) s_onPlayer.Clear();
        if (s_onCharacter.Count > 20000) s_onCharacter.Clear();
      }

      private static void RemoveGone<T>(Dictionary<T, float> held) where T : UnityEngine.Object
      {
        List<T> gone = null;
        // The list is only made when something was destroyed, so the usual pass allocates nothing.
        foreach (T key in held.Keys) if (key == null) (gone ??= new List<T>()).Add(key);
        if (gone != null) foreach (T key in gone) held.Remove(key);
      }
    }

    /* ---------------------------------------------------- */
    /* the patches                                           */
    /* ---------------------------------------------------- */

    /* AI updates, scaled by the factor of the character they drive. */
    [HarmonyPatch(typeof(MonoUpdatersExtra), "UpdateAI")]
    private static class MonoUpdatersExtra_UpdateAI_Patch
    {
      private static bool Prefix(List<IUpdateAI> container, List<IUpdateAI> source, float deltaTime)
      {
        if (s_bubbles.Count == 0 && !Levitation.AnyHeld) return true;      /* nothing needs holding back to either power, as it was */

        container.AddRange(source);                               /* as the vanilla does */
        foreach (IUpdateAI element in container)
        {
          float factor = 1f;
          BaseAI ai = element as BaseAI;
          // is object rejects a non-BaseAI or null reference, and != null also rejects a destroyed
          // one; such elements run at factor 1.
          if (ai is object && ai != null)
          {
            // An AI held by Levitation gets no update at all.
            if (Levitation.IsHeld(ai)) continue;

            // With no bubbles this pass exists only for Levitation, so the factor stays 1.
            if (s_bubbles.Count > 0) factor = For(s_mind(ai));
          }
          // Factor 0 skips the update outright rather than passing a zero deltaTime.
          if (factor <= 0f) continue;
          element.UpdateAI(deltaTime * factor);
        }
        container.Clear();
        // Returning false skips the game's own loop, which would otherwise run every element
        // again.
        return false;
      }
    }

    /* Fixed updates of characters, area effects, fish and birds. */
    [HarmonyPatch(typeof(MonoUpdatersExtra), "CustomFixedUpdate")]
    private static class MonoUpdatersExtra_CustomFixedUpdate_Patch
    {
      private static bool Prefix(List<IMonoUpdater> container, List<IMonoUpdater> source, float deltaTime)
      {
        if (s_bubbles.Count == 0) return true;

        container.AddRange(source);
        foreach (IMonoUpdater element in container)
        {
          // Example: a creature at factor 0.5 gets half the fixed step; an updater FactorOf does
          // not know gets the full step.
          float factor = FactorOf(element);
          if (factor <= 0f) continue;
          element.CustomFixedUpdate(deltaTime * factor);
        }
        container.Clear();
        return false;
      }
    }

    /* Smoke drifts at the speed of where it is. */
    [HarmonyPatch(typeof(MonoUpdatersExtra), "CustomUpdate")]
    private static class MonoUpdatersExtra_CustomUpdate_Patch
    {
      private static bool Prefix(List<IMonoUpdater> container, List<IMonoUpdater> source, float deltaTime, float time)
      {
        if (s_bubbles.Count == 0) return true;

        container.AddRange(source);
        foreach (IMonoUpdater element in container)
        {
          Smoke smoke = element as Smoke;
          // Only Smoke is slowed here; every other updater gets the full deltaTime, and time is
          // passed on unchanged.
          float factor = smoke is object && smoke != null ? At(smoke.transform.position) : 1f;
          if (factor <= 0f) continue;
          element.CustomUpdate(deltaTime * factor, time);
        }
        container.Clear();
        return false;
      }
    }

    /* A slowed creature moves slowly too. */
    [HarmonyPatch(typeof(SEMan), "ApplyStatusEffectSpeedMods")]
    private static class SEMan_ApplyStatusEffectSpeedMods_Patch
    {
      private static void Postfix(Character ___m_character, ref float speed)
      {
        if (s_bubbles.Count == 0) return;
        // For gives 1 for players and for characters outside every bubble.
        float factor = For(___m_character);
        // Stacks on the speed mods already applied. Example: 0.8 from status effects in a 0.5
        // bubble gives 0.4.
        if (factor < 1f) speed *= factor;
      }
    }

    [HarmonyPatch(typeof(Projectile), "FixedUpdate")]
    private static class Projectile_FixedUpdate_Patch
    {
      private static bool Prefix(Projectile __instance, out HeldShot __state)
      {
        __state = null;
        // The original runs untouched only when there are no bubbles and no shot left to restore.
        if (s_bubbles.Count == 0 && s_shots.Count == 0) return true;

        // With no bubbles a held shot gets factor 1 and is scaled back up below.
        float factor = s_bubbles.Count > 0 ? ShotFactor(__instance) : 1f;
        s_shots.TryGetValue(__instance, out HeldShot held);
        if (held == null)
        {
          // A shot outside every bubble is not recorded.
          if (factor >= 1f) return true;
          s_shots[__instance] = held = new HeldShot();
          TidyShots();
        }

        // Returning false skips its flight, so it hangs; Applied keeps its last nonzero value, so
        // the ratio below never divides by 0.
        if (factor <= 0f) return false;                            /* frozen in the air */

        if (!Mathf.Approximately(factor, held.Applied))
        {
          // Velocity scales by the ratio and gravity by its square. Example: Applied 1 to factor
          // 0.5 halves velocity and quarters gravity; going back to 1 doubles and quadruples them.
          float ratio = factor / held.Applied;
          ref Vector3 velocity = ref s_shotVelocity(__instance);
          velocity *= ratio;
          __instance.m_gravity *= ratio * ratio;
          held.Applied = factor;
        }

        if (factor >= 1f)
        {
          // Back at full speed after the rescale above, so it is dropped and flies as normal.
          s_shots.Remove(__instance);
          return true;
        }

        // Passed to the postfix only for a shot still slowed.
        __state = held;
        return true;
      }

      /* A slowed shot lives longer by as much as it was slowed. */
      private static void Postfix(Projectile __instance, HeldShot __state)
      {
        if (__state != null && __instance != null && __instance.m_ttl > 0f)
        {
          // Example: Applied 0.25 with a fixed step of 0.02 s adds 0.015 s of life per step.
          __instance.m_ttl += Time.fixedDeltaTime * (1f - __state.Applied);
        }
      }
    }

    [HarmonyPatch(typeof(WaterVolume), "UpdateMaterials")]
    private static class WaterVolume_UpdateMaterials_Patch
    {
      private static bool Prefix(WaterVolume __instance)
      {
        // Runs normally when nothing is or was slowed, or when the clock field was not found.
        if ((s_bubbles.Count == 0 && s_water.Count == 0) || s_waterTime == null) return true;

        MeshRenderer surface = __instance.m_waterSurface;
        if (surface == null) return true;

        // The surface's bounds are tested rather than one point, since a volume spans a wide area.
        float factor = s_bubbles.Count > 0 ? Within(surface.bounds) : 1f;
        s_water.TryGetValue(__instance, out HeldWater held);
        // A volume outside every bubble with no record is left to the global clock.
        if (factor >= 1f && held == null) return true;

        float global = (float)s_waterTime.GetValue(null);
        // A new record starts on the global clock, so slowing begins without a jump in the waves.
        if (held == null) s_water[__instance] = held = new HeldWater { Time = global, LastGlobal = global };

        // Clamped to 0..1 so a clock that goes back or a long gap does not jump the waves.
        float step = Mathf.Clamp(global - held.LastGlobal, 0f, 1f);
        held.LastGlobal = global;

        if (factor < 1f)
        {
          // Example: a step of 0.1 at factor 0.25 adds 0.025.
          held.Time += step * factor;
        }
        else
        {
          /* catching up with the global clock, then handed back to it */
          held.Time += step * 3f;
          // Example: 2 s behind with steps of 0.1, the gap shrinks by 0.2 a frame and closes in
          // ten frames, after which the volume is handed back.
          if (held.Time >= global)
          {
            s_water.Remove(__instance);
            return true;
          }
        }

        // Reading .material gives this renderer its own material instance, so other volumes keep
        // the global clock.
        surface.material.SetFloat(s_waterTimeId, held.Time);
        // Returning false skips the game's own material update for this volume.
        return false;
      }
    }
  }
}
