using HarmonyLib;
using Jotunn.Configs;
using Jotunn.Entities;
using Jotunn.Managers;
using System;
using System.Collections;
using System.Collections.Generic;
using System.Diagnostics;
using System.Reflection;
using UnityEngine;

namespace RingsOfPower
{
	// The lairs of the guarded rings and the altar's site. Jotunn registers them with
	// a quantity of none, so the world's generation leaves them out. The server places
	// the missing ones itself, on spots it searches for from the world seed.
	internal static class Sites
	{
		// Sites are kept this far from the middle of the world at most.
		private const float WorldRadius = 9800f;

		// How long a search runs before it hands the frame back.
		private const float SliceMs = 6f;

		/// <summary>
		/// Points drawn per pass for each lair; most fall outside the ring's biome and are dropped
		/// at once.
		/// </summary>
		private const int GuardianTries = 60000;
		private const int AltarTries = 30000;

		private static bool s_placing;
		private static ZoneSystem s_doneFor;

		private static readonly MethodInfo s_isZoneGenerated =
			AccessTools.Method(typeof(ZoneSystem), "IsZoneGenerated");

		#region The places

		public static void AddLocations()
		{
			int placed = 0;
			foreach(RingDef def in Rings.All)
			{
				if(!def.HasGuardian)
				{
					continue;
				}

				try
				{
					GameObject lair = Container(def.LairLocation, 12f, "Lair of the " + def.Name);

					// The guardian's spawner stands in the middle.
					Child(lair, def.SpawnerPrefab, Vector3.zero);

					// The escorts' spawners stand in a ring 6 m out from it.
					for(int i = 0; i < def.Escorts; i++)
					{
						// The half step turns the escorts off the axes: 4 escorts stand at 45°,
						// 135°, 225° and 315°.
						float angle = (i + 0.5f) * Mathf.PI * 2f / def.Escorts;
						Child(lair, def.EscortSpawnerPrefab,
							new Vector3(Mathf.Cos(angle), 0f, Mathf.Sin(angle)) * 6f);
					}

					Add(lair, def.Biome, 12f);
					// Counts only sites Jotunn accepted; a failed one is logged and the others
					// still go on.
					placed++;
				}
				catch(Exception e)
				{
					RingsPlugin.Log.LogError("The lair of the " + def.Name + " was not added: " + e);
				}
			}

			try
			{
				GameObject altar = Container(Rings.AltarLocation, 8f, EternalAltar.Title);
				Child(altar, Rings.AltarPrefab, Vector3.zero);
				Add(altar, Heightmap.Biome.AshLands, 8f);
				placed++;
			}
			catch(Exception e)
			{
				RingsPlugin.Log.LogError("The altar's site was not added: " + e);
			}

			RingsPlugin.Log.LogInfo(placed + " map locations added (the server places them itself).");
		}

		// A Jotunn location container with a Location set up for the site.
		private static GameObject Container(string name, float radius, string label)
		{
			GameObject container = ZoneManager.Instance.CreateLocationContainer(name);
			Location location = container.GetComponent<Location>() ??
				container.AddComponent<Location>();
			location.m_exteriorRadius = radius;
			location.m_noBuild = false;
			location.m_clearArea = true;
			location.m_discoverLabel = label;
			return container;
		}

		// A prefab, as a child of the site it stands in.
		private static void Child(GameObject container, string prefabName, Vector3 at)
		{
			GameObject prefab = PrefabManager.Instance.GetPrefab(prefabName);
			// Unity's bool test also fails for a destroyed prefab.
			if(!prefab)
			{
				throw new InvalidOperationException("'" + prefabName + "' was not built.");
			}
			GameObject child = UnityEngine.Object.Instantiate(prefab, container.transform);
			child.name = prefabName;
			child.transform.localPosition = at;
			child.transform.localRotation = Quaternion.identity;
		}

		// Registered with a quantity of none: the world's generation never places it,
		// the server does.
		private static void Add(GameObject container, Heightmap.Biome biome, float radius)
		{
			var config = new LocationConfig
			{
				Biome = biome,
				Quantity = 0,
				ExteriorRadius = radius,
				ClearArea = true,
				Unique = true,
				RandomRotation = true
			};

			if(!ZoneManager.Instance.AddCustomLocation(new CustomLocation(container, false, config)))
			{
				throw new InvalidOperationException("Jotunn refused the location " +
					container.name + ".");
			}
		}

		#endregion

		#region The server's own copies

		// Once per world, when the server's locations are generated, the missing
		// sites are placed.
		public static void Update()
		{
			ZoneSystem zones = ZoneSystem.instance;
			if(zones == null || zones == s_doneFor || s_placing)
			{
				return;
			}
			if(ZNet.instance == null || !ZNet.instance.IsServer() || WorldGenerator.instance == null ||
				!zones.LocationsGenerated)
			{
				return;
			}

			// Marked before the search starts, so later frames in this world start no second one.
			// A new ZoneSystem, as for another world, is searched again.
			s_doneFor = zones;
			RingsPlugin.Instance.StartCoroutine(PlaceMissing(null));
		}

		public static void PlaceNow(Terminal terminal)
		{
			if(ZNet.instance == null || !ZNet.instance.IsServer())
			{
				terminal?.AddString("Only the host of the world can place the sites.");
				return;
			}
			if(s_placing)
			{
				terminal?.AddString("Already placing; wait a moment.");
				return;
			}
			RingsPlugin.Instance.StartCoroutine(PlaceMissing(terminal));
		}

		// One line per site: where it is, and whether it has been built.
		public static List<string> Report()
		{
			var lines = new List<string>();
			if(ZoneSystem.instance == null || ZNet.instance == null || !ZNet.instance.IsServer())
			{
				lines.Add("Only the host of the world knows where the sites are.");
				return lines;
			}
			foreach(RingDef def in Rings.All)
			{
				if(def.HasGuardian)
				{
					lines.Add(def.Name + ": " + Describe(def.LairLocation));
				}
			}
			lines.Add("Altar: " + Describe(Rings.AltarLocation));
			return lines;
		}

		// The placed sites, where they are: for the map and the Finder.
		public static List<Finder.Site> Placed()
		{
			var placed = new List<Finder.Site>();
			if(ZoneSystem.instance == null)
			{
				return placed;
			}
			foreach(RingDef def in Rings.All)
			{
				if(def.HasGuardian && Find(def.LairLocation, out ZoneSystem.LocationInstance lair))
				{
					placed.Add(new Finder.Site { Name = def.Name, Position = lair.m_position });
				}
			}
			if(Find(Rings.AltarLocation, out ZoneSystem.LocationInstance altar))
			{
				placed.Add(new Finder.Site { Name = EternalAltar.Title, Position = altar.m_position });
			}
			return placed;
		}

		private static string Describe(string location)
		{
			if(!Find(location, out ZoneSystem.LocationInstance instance))
			{
				return "not placed";
			}
			// Only x and z, in whole metres.
			return "(" + instance.m_position.x.ToString("0") + ", " +
				instance.m_position.z.ToString("0") + ")" +
				(instance.m_placed ? ", built" : ", not yet built");
		}

		private static bool Find(string location, out ZoneSystem.LocationInstance found)
		{
			foreach(ZoneSystem.LocationInstance instance in ZoneSystem.instance.m_locationInstances.Values)
			{
				ZoneSystem.ZoneLocation zoneLocation = instance.m_location;
				if(zoneLocation == null)
				{
					continue;
				}
				// The prefab name when it is set, else the prefab's Name.
				string name = !string.IsNullOrEmpty(zoneLocation.m_prefabName)
					? zoneLocation.m_prefabName
					: zoneLocation.m_prefab.Name;
				// The first instance with this name is taken; each site is registered as unique.
				if(name == location)
				{
					found = instance;
					return true;
				}
			}
			found = default(ZoneSystem.LocationInstance);
			return false;
		}

		#endregion

		#region Placing

		// Only a missing site is searched for; one already placed is kept. The search
		// runs in slices so that the game keeps running.
		private static IEnumerator PlaceMissing(Terminal terminal)
		{
			s_placing = true;
			try
			{
				yield return null;

				ZoneSystem zones = ZoneSystem.instance;
				WorldGenerator world = WorldGenerator.instance;
				if(zones == null || world == null)
				{
					yield break;
				}

				// Shared by all lairs and the altar, so no two sites take the same zone. Sites
				// placed earlier are marked here too.
				var taken = new HashSet<Vector2s>();
				// One clock for every search, so each slice ends after 6 ms however the loops are
				// nested.
				var clock = Stopwatch.StartNew();
				int index = 0;
				foreach(RingDef def in Rings.All)
				{
					index++;
					if(!def.HasGuardian)
					{
						continue;
					}

					if(Find(def.LairLocation, out ZoneSystem.LocationInstance placed))
					{
						taken.Add(ZoneSystem.GetZone(placed.m_position));
						continue;
					}

					// Each ring gets its own random stream from the world seed, so the same world
					// searches the same points. The index counts every ring, those without a
					// guardian too, so a ring's stream depends only on its place in Rings.All.
					var search = new Search(world.GetSeed() + index * 7919);
					for(int pass = 0; pass < 2 && !search.Found; pass++)
					{
						// The second pass settles for rougher ground.
						bool rough = pass == 1;
						if(rough)
						{
							RingsPlugin.Log.LogInfo("No level, dry spot for the lair of the " +
								def.Name + "; looking at rougher ground.");
						}
						for(int i = 0; i < GuardianTries && !search.Found; i++)
						{
							search.TryGuardianSpot(def, taken, rough);
							if(clock.ElapsedMilliseconds > SliceMs)
							{
								yield return null;
								clock.Restart();
							}
						}
					}
					Register(def.LairLocation, def.Name, search, taken, terminal);
				}

				// The altar wants an island ringed by lava; the best spot found is taken
				// if none is ringed well enough.
				if(!Find(Rings.AltarLocation, out _))
				{
					var search = new Search(world.GetSeed() + 104729);
					// Stops as soon as a spot reaches GoodIsland, or after AltarTries points.
					for(int i = 0; i < AltarTries && search.BestScore < Search.GoodIsland; i++)
					{
						search.TryAltarSpot(taken);
						if(clock.ElapsedMilliseconds > SliceMs)
						{
							yield return null;
							clock.Restart();
						}
					}
					// Only partly ringed spots were found; the best of them is still placed.
					if(search.Found && search.BestScore < Search.GoodIsland)
					{
						RingsPlugin.Log.LogWarning("No island fully ringed by lava was found for the altar; " +
							"the best spot has lava on " + (search.BestScore * 100f).ToString("0") +
							"% of its surroundings.");
					}
					Register(Rings.AltarLocation, "the altar", search, taken, terminal);
				}
				terminal?.AddString("Sites placed. 'rings where' lists them.");
			}
			finally
			{
				// Cleared even when a step throws, so PlaceNow is not blocked for good.
				s_placing = false;
			}
		}

		private static void Register(string location, string what, Search search,
			HashSet<Vector2s> taken, Terminal terminal)
		{
			if(!search.Found)
			{
				string message = "No spot was found for " + what +
					": the ground it needs may all be explored already.";
				RingsPlugin.Log.LogError(message);
				terminal?.AddString(message);
				return;
			}

			if(!ZoneSystem.instance.SpawnLocationMidGame(location, search.Best, out Vector3 placedAt))
			{
				RingsPlugin.Log.LogError("The game would not take " + what + " at " + search.Best + ".");
				return;
			}

			// The zone of the position the game reports back is marked, not that of search.Best,
			// so later searches keep out of where the site really is.
			taken.Add(ZoneSystem.GetZone(placedAt));
			RingsPlugin.Log.LogInfo("Placed " + what + " (" + location +
				") at (" + placedAt.x.ToString("0") + ", " + placedAt.z.ToString("0") + ").");
		}

		// A zone is free when no site of this search, no location of the game and
		// no generated ground is in it yet.
		internal static bool ZoneFree(Vector3 point, HashSet<Vector2s> taken)
		{
			Vector2s zone = ZoneSystem.GetZone(point);
			if(taken.Contains(zone) || ZoneSystem.instance.ZoneHasLocation(zone))
			{
				return false;
			}
			// If the game's method is not found, only the other two checks apply.
			return s_isZoneGenerated == null ||
				!(bool)s_isZoneGenerated.Invoke(ZoneSystem.instance, new object[] { zone });
		}

		#endregion

		private sealed class Search
		{
			// The share of lava round an island that is good enough for the altar.
			public const float GoodIsland = 0.9f;

			private readonly System.Random _random;

			public Vector3 Best;
			public bool Found;
			public float BestScore = -1f;

			public Search(int seed)
			{
				_random = new System.Random(seed);
			}

			// A random point in the world, kept within 18 m of its zone's centre.
			private Vector3 RandomPoint()
			{
				double angle = _random.NextDouble() * Math.PI * 2d;
				// The square root spreads points evenly over the disc's area instead of bunching
				// them at the middle: a draw of 0.25 gives 0.5 × 9800 = 4900 m out.
				double distance = Math.Sqrt(_random.NextDouble()) * WorldRadius;
				var point = new Vector3((float)(Math.Cos(angle) * distance), 0f,
					(float)(Math.Sin(angle) * distance));
				Vector3 centre = ZoneSystem.GetZonePos(ZoneSystem.GetZone(point));
				// Clamped to within 18 m of its zone's centre, so the site sits near the middle of
				// the one zone that ZoneFree checks.
				point.x = Mathf.Clamp(point.x, centre.x - 18f, centre.x + 18f);
				point.z = Mathf.Clamp(point.z, centre.z - 18f, centre.z + 18f);
				return point;
			}

			private static float Height(float x, float z, out float lava)
			{
				float height = WorldGenerator.instance.GetHeight(x, z, out Color mask);
				// Lava is read from the height mask's alpha only in the ash lands; anywhere else
				// it counts as none.
				lava = WorldGenerator.instance.GetBiome(x, z, 0.02f, false) == Heightmap.Biome.AshLands
					? mask.a
					: 0f;
				return height;
			}

			// A level, dry spot in the ring's biome, with its surroundings checked 12 m out.
			public void TryGuardianSpot(RingDef def, HashSet<Vector2s> taken, bool rough)
			{
				Vector3 point = RandomPoint();
				WorldGenerator world = WorldGenerator.instance;
				if(world.GetBiome(point.x, point.z, 0.02f, false) != def.Biome)
				{
					return;
				}

				float water = ZoneSystem.instance.m_waterLevel;
				// In the swamp the centre needs only 0.3 m above water and the edges 0.15 m;
				// elsewhere 2 m and 1 m.
				float elevation = def.Biome == Heightmap.Biome.Swamp ? 0.3f : 2f;
				float maxRise = def.Biome == Heightmap.Biome.Mountain ? 10f
					: def.Biome == Heightmap.Biome.DeepNorth ? 8f
					: 5f;
				float centreAbove = elevation;
				float edgeAbove = elevation * 0.5f;
				int strays = 0;
				// The rough pass lets the centre sit 0.5 m and the edges 2 m below water, doubles
				// the allowed rise, and lets 3 of the 8 edge samples lie outside the biome.
				if(rough)
				{
					centreAbove = -0.5f;
					edgeAbove = -2f;
					maxRise *= 2f;
					strays = 3;
				}

				float height = Height(point.x, point.z, out float lava);
				if(height < water + centreAbove || lava > 0.3f)
				{
					return;
				}

				float low = height;
				float high = height;
				int outside = 0;
				for(int i = 0; i < 8; i++)
				{
					float angle = i * Mathf.PI / 4f;
					float x = point.x + Mathf.Cos(angle) * 12f;
					float z = point.z + Mathf.Sin(angle) * 12f;
					// The stray count rises only when the biome differs. With no strays allowed,
					// the first sample outside the biome rejects the spot.
					if(world.GetBiome(x, z, 0.02f, false) != def.Biome && ++outside > strays)
					{
						return;
					}
					float edge = Height(x, z, out float edgeLava);
					if(edge < water + edgeAbove || edgeLava > 0.3f)
					{
						return;
					}
					low = Mathf.Min(low, edge);
					high = Mathf.Max(high, edge);
				}

				// The nine samples, centre and edges, may differ in height by at most maxRise.
				if(high - low > maxRise || !ZoneFree(point, taken))
				{
					return;
				}
				Best = new Vector3(point.x, height, point.z);
				Found = true;
			}

			// Dry ground in the ash lands, scored by how much lava rings it.
			public void TryAltarSpot(HashSet<Vector2s> taken)
			{
				Vector3 point = RandomPoint();
				if(WorldGenerator.instance.GetBiome(point.x, point.z, 0.02f, false) != Heightmap.Biome.AshLands)
				{
					return;
				}

				float water = ZoneSystem.instance.m_waterLevel;
				float height = Height(point.x, point.z, out float lava);
				if(height < water + 1f || lava > 0.2f)
				{
					return;
				}

				// Nothing within 4 m may be lava, so the altar itself stands on dry ground while
				// the lava is judged further out.
				for(int i = 0; i < 6; i++)
				{
					float angle = i * Mathf.PI / 3f;
					Height(point.x + Mathf.Cos(angle) * 4f, point.z + Mathf.Sin(angle) * 4f,
						out float nearLava);
					if(nearLava > 0.3f)
					{
						return;
					}
				}

				int samples = 0;
				int lavaSamples = 0;
				// Three rings of 16 samples each, so the score is lavaSamples / 48: 44 lava
				// samples give about 0.92, which meets GoodIsland and ends the search.
				foreach(float ring in new float[] { 16f, 24f, 32f })
				{
					for(int i = 0; i < 16; i++)
					{
						// The start angle shifts with the ring's radius (1.6, 2.4 and 3.2 steps of
						// 22.5°), so the three rings do not sample along the same rays.
						float angle = (i + ring * 0.1f) * Mathf.PI / 8f;
						Height(point.x + Mathf.Cos(angle) * ring, point.z + Mathf.Sin(angle) * ring,
							out float ringLava);
						samples++;
						if(ringLava > 0.6f)
						{
							lavaSamples++;
						}
					}
				}

				float score = (float)lavaSamples / samples;
				// Only a strictly better score replaces the best spot. BestScore starts at -1, so
				// the first dry spot is kept even with no lava round it.
				if(score <= BestScore || !ZoneFree(point, taken))
				{
					return;
				}
				BestScore = score;
				Best = new Vector3(point.x, height, point.z);
				Found = true;
			}
		}
	}
}
