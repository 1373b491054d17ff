/*
 * Watches the game's player components by reflection and turns drops in their health into blood
 * effects: sprays of mesh chunks, plus splats and puddles placed where raycasts meet the map.
 * Health is found two ways, and both feed QueueBlood: Update polls each player's health and death
 * flag, and a Harmony postfix on every method whose name contains TakeDamage reports damage
 * directly. That postfix also records which way the hit came from, so sprays can be aimed. Queued
 * blood is emitted after its delay, throttled per victim, drawn from a pool of particle systems,
 * and then schedules decals that UpdateSplats places, grows, ages and recycles.
 */
using System;
using System.Collections;
using System.Collections.Generic;
using System.Reflection;
using BepInEx;
using BepInEx.Configuration;
using BepInEx.Logging;
using HarmonyLib;
using UnityEngine;
using UnityEngine.SceneManagement;
using UnityEngine.Rendering;

namespace CyteBex
{
    [BepInPlugin("CyteBex", "Blood Mod", "1.2.5")]
    public class BloodPlugin : BaseUnityPlugin
    {
        /// <summary>
        /// Shared so static Harmony callbacks can log; Dbg also reads Instance to reach the verbose
        /// setting.
        /// </summary>
        internal static ManualLogSource Log;
        internal static BloodPlugin Instance;
        private ConfigEntry<bool> enabled;
        private ConfigEntry<float> intensity;
        private ConfigEntry<float> minDamage;
        private ConfigEntry<int> maxParticles;
        private ConfigEntry<float> heightOffset;
        private ConfigEntry<bool> deathBurst;
        private ConfigEntry<float> sizeMultiplier;
        private ConfigEntry<bool> collisionEnabled;
        private ConfigEntry<bool> localInFront;
        private ConfigEntry<bool> sprayTowardsAttacker;
        private ConfigEntry<bool> floorBlood;
        private ConfigEntry<int> maxSplats;
        private ConfigEntry<float> splatLifetime;
        private ConfigEntry<float> splatSize;
        private ConfigEntry<bool> puddles;
        private ConfigEntry<float> puddleSize;
        private ConfigEntry<bool> verboseLogging;
        private ConfigEntry<bool> dumpMembers;
        private ConfigEntry<string> shaderOverride;

        /// <summary>
        /// Random blends between each dark/light pair give each spray, splat and puddle its own
        /// shade; puddles use the darkest pair.
        /// </summary>
        private static readonly Color BloodDark = new Color(0.35f, 0f, 0f, 1f);
        private static readonly Color BloodLight = new Color(0.75f, 0.02f, 0.02f, 1f);
        private static readonly Color SplatDark = new Color(0.22f, 0f, 0f, 1f);
        private static readonly Color SplatLight = new Color(0.5f, 0.01f, 0.01f, 1f);
        private static readonly Color PuddleDark = new Color(0.16f, 0f, 0f, 1f);
        private static readonly Color PuddleLight = new Color(0.34f, 0f, 0f, 1f);

        /// <summary>
        /// Seconds between health polls. ScheduleSplats also uses it as the per-metre drop delay
        /// for puddles.
        /// </summary>
        private const float PollInterval = 0.05f;
        private const float RefreshInterval = 1f;
        /// <summary>
        /// Upper bound on pooled particle systems; once reached, RentSystem reuses them in turn
        /// even while they are still playing.
        /// </summary>
        private const int MaxSystems = 12;

        /// <summary>
        /// Rebuilt every RefreshInterval from the scene, so a destroyed player can remain here for
        /// up to a second; PollPlayers skips those null entries.
        /// </summary>
        private readonly List<Component> players = new List<Component>();
        /// <summary>
        /// Keyed by Unity instance ID. It holds the last seen health and death flag, which
        /// PollPlayers needs in order to turn a health change into damage.
        /// </summary>
        private readonly Dictionary<int, PlayerState> states = new Dictionary<int, PlayerState>();
        private readonly List<ParticleSystem> pool = new List<ParticleSystem>();
        private readonly List<Mesh> blobMeshes = new List<Mesh>();
        /// <summary>
        /// Decals waiting for their Time.time due moment. Their delay scales with the raycast
        /// distance, so nearer surfaces are marked first.
        /// </summary>
        private readonly List<PendingSplat> pending = new List<PendingSplat>();
        /// <summary>
        /// Every placed splat and puddle, oldest first. PlaceSplat always appends and recycles from
        /// index 0, and UpdateSplats relies on this age order to stop scanning early.
        /// </summary>
        private readonly List<SplatRecord> splats = new List<SplatRecord>();
        /// <summary>
        /// The subset of splats that are still scaling up. The same record objects also sit in
        /// splats.
        /// </summary>
        private readonly List<SplatRecord> growing = new List<SplatRecord>();
        private readonly List<Mesh> puddleMeshes = new List<Mesh>();
        private readonly List<PendingBlood> pendingBlood = new List<PendingBlood>();
        /// <summary>
        /// Per-victim unscaled time of the last spray, used for the 0.3 s throttle in EmitBlood.
        /// </summary>
        private readonly Dictionary<int, float> lastSpawn = new Dictionary<int, float>();

        private Type playerType;
        /// <summary>
        /// Once a candidate path yields a number or bool, it is cached here and tried first on
        /// later reads.
        /// </summary>
        private string healthPath;
        private string deadPath;
        /// <summary>
        /// Dotted member paths for ReadPath, tried in order until one resolves to a number (health)
        /// or a bool (death flag).
        /// </summary>
        private static readonly string[] HealthPaths = { "data.health", "health", "Health" };
        private static readonly string[] DeadPaths = { "data.dead", "dead", "isDead", "IsDead" };
        private bool warnedNoHealth;
        private float nextPoll;
        private float nextRefresh;
        /// <summary>
        /// Throttles FindPlayerType to one assembly scan every 5 seconds until the type is found.
        /// </summary>
        private float nextTypeSearch;
        private Transform poolRoot;
        /// <summary>
        /// Round-robin cursor used only when all MaxSystems pooled systems are busy.
        /// </summary>
        private int reuseIndex;
        private Material bloodMaterial;
        private Mesh chunkMesh;
        /// <summary>
        /// A single block is reused for every colour override; each use clears it before setting
        /// colours, so no earlier value carries over.
        /// </summary>
        private MaterialPropertyBlock propertyBlock;
        private Transform decalRoot;
        private int splatCounter;
        private int puddleCounter;
        /// <summary>
        /// Guards PatchPlayer so the Harmony patches are applied only once.
        /// </summary>
        private bool patched;

        /// <summary>
        /// Fallback shader names, tried in order after any configured override. The first one that
        /// exists and is supported wins.
        /// </summary>
        private static readonly string[] ShaderNames = new string[]
        {
            "Sprites/Default",
            "Universal Render Pipeline/Unlit",
            "Universal Render Pipeline/Simple Lit",
            "Universal Render Pipeline/Lit"
        };

        /// <summary>
        /// Static because the Harmony postfix that fills it is static. It maps a victim's instance
        /// ID to the last hit direction, and RefreshPlayers prunes entries older than 5 seconds.
        /// </summary>
        private static readonly Dictionary<int, HitInfo> hits = new Dictionary<int, HitInfo>();
        private const BindingFlags Flags = BindingFlags.Instance | BindingFlags.NonPublic | BindingFlags.Public;

        /// <summary>
        /// Writes only when VerboseLogging is on. The null checks cover calls made before Awake has
        /// bound the settings or after OnDestroy has cleared Instance.
        /// </summary>
        private static void Dbg(string message)
        {
            if (Instance != null && Instance.verboseLogging != null && Instance.verboseLogging.Value)
                Log.LogInfo(message);
        }
        /// <summary>
        /// Caches lookups by "TypeFullName.member", including failed ones stored as null, so a
        /// missing member is never looked up again.
        /// </summary>
        private static readonly Dictionary<string, MemberInfo> memberCache = new Dictionary<string, MemberInfo>();

        /// <summary>
        /// Binds every setting, then creates two roots kept across scene loads: one for pooled
        /// particle systems and one for decals. It also subscribes to scene loads so old decals are
        /// removed.
        /// </summary>
        private void Awake()
        {
            Log = Logger;
            Instance = this;
            enabled = Config.Bind("General", "Enabled", true, "Enable or disable the blood effect.");
            intensity = Config.Bind("General", "Intensity", 1f, "Multiplier for the amount of blood (0 = off).");
            minDamage = Config.Bind("General", "MinDamage", 1f, "Minimum damage that triggers blood.");
            maxParticles = Config.Bind("General", "MaxParticlesPerHit", 120, "Maximum number of blood chunks per hit.");
            heightOffset = Config.Bind("General", "HeightOffset", 1.2f, "Fallback height above the player origin where blood spawns.");
            deathBurst = Config.Bind("General", "DeathBurst", true, "Extra blood burst on death.");
            sizeMultiplier = Config.Bind("General", "SizeMultiplier", 1f, "Size of the blood chunks.");
            collisionEnabled = Config.Bind("General", "ParticleCollision", true, "Blood chunks bounce off the map.");
            localInFront = Config.Bind("General", "LocalBloodInFront", true, "When you take damage, blood spawns near your camera.");
            sprayTowardsAttacker = Config.Bind("General", "SprayTowardsAttacker", true, "Blood sprays towards the side the damage came from. Off = blood sprays in the direction of the hit.");
            floorBlood = Config.Bind("Floor", "FloorBlood", true, "Leave blood splats on floors and walls.");
            maxSplats = Config.Bind("Floor", "MaxBloodSplats", 400, "Maximum number of blood splats at once.");
            splatLifetime = Config.Bind("Floor", "SplatLifetimeMinutes", 15f, "How long blood splats stay, in minutes (0 = forever).");
            splatSize = Config.Bind("Floor", "SplatSize", 1f, "Size of the blood splats.");
            puddles = Config.Bind("Floor", "BloodPuddles", true, "Leave large blood puddles on the floor that grow over a few seconds.");
            puddleSize = Config.Bind("Floor", "PuddleSize", 1f, "Size of the blood puddles.");
            shaderOverride = Config.Bind("Debug", "ShaderOverride", "", "Shader name to try first (empty = automatic). Example: Universal Render Pipeline/Unlit");
            verboseLogging = Config.Bind("Debug", "VerboseLogging", false, "Log every blood effect and internal details (for troubleshooting).");
            dumpMembers = Config.Bind("Debug", "DumpPlayerMembers", false, "Write all fields of the Player class to the log once (for troubleshooting).");

            propertyBlock = new MaterialPropertyBlock();

            GameObject poolObject = new GameObject("BloodPool");
            DontDestroyOnLoad(poolObject);
            poolRoot = poolObject.transform;
            GameObject decalObject = new GameObject("BloodDecals");
            DontDestroyOnLoad(decalObject);
            decalRoot = decalObject.transform;
            SceneManager.sceneLoaded += OnSceneLoaded;
            Log.LogInfo("Blood Mod loaded.");
        }

        /// <summary>
        /// Unsubscribes and destroys everything this plugin created at runtime: the decals, both
        /// roots with their children, the shared material and the generated meshes.
        /// </summary>
        private void OnDestroy()
        {
            Instance = null;
            SceneManager.sceneLoaded -= OnSceneLoaded;
            ClearSplats();
            if (decalRoot != null) Destroy(decalRoot.gameObject);
            if (poolRoot != null) Destroy(poolRoot.gameObject);
            if (bloodMaterial != null) Destroy(bloodMaterial);
            if (chunkMesh != null) Destroy(chunkMesh);
            foreach (Mesh mesh in blobMeshes) if (mesh != null) Destroy(mesh);
            foreach (Mesh mesh in puddleMeshes) if (mesh != null) Destroy(mesh);
        }

        /// <summary>
        /// Ages splats before the Enabled check, so existing decals still grow and expire while the
        /// effect is switched off. The rest runs in a fixed order: the F8 test spray, due queued
        /// blood, then a poll that is rate limited to PollInterval. On that poll the player type is
        /// searched for (at most every 5 s) and patched once when found, the player list is
        /// refreshed every RefreshInterval, and health is polled.
        /// </summary>
        private void Update()
        {
            UpdateSplats();
            if (!enabled.Value) return;

            try
            {
                // F8 sprays an undirected 40-damage test burst 2 units in front of the main
                // camera. With no source component, every layer is collidable.
                if (Input.GetKeyDown(KeyCode.F8) && Camera.main != null)
                {
                    Transform t = Camera.main.transform;
                    Log.LogInfo("Test blood (F8) spawned in front of the camera.");
                    SpawnBlood(t.position + t.forward * 2f, 40f, null, Vector3.zero, false);
                }
            }
            catch { }

            ProcessBlood();

            float now = Time.unscaledTime;
            if (now < nextPoll) return;
            nextPoll = now + PollInterval;

            if (playerType == null)
            {
                if (now < nextTypeSearch) return;
                // Only reached while no type is known. After it is found, this block and the
                // patching are never run again.
                nextTypeSearch = now + 5f;
                playerType = FindPlayerType();
                if (playerType == null) return;
                Dbg("Player type found: " + playerType.FullName);
                PatchPlayer();
            }

            if (now >= nextRefresh)
            {
                nextRefresh = now + RefreshInterval;
                RefreshPlayers();
            }

            PollPlayers();
        }

        /// <summary>
        /// Scans loaded assemblies for a Component-derived type named exactly "Player" in the
        /// global namespace. The one in Assembly-CSharp is returned at once; otherwise the first
        /// match from another assembly is used, or null if none exists.
        /// </summary>
        private static Type FindPlayerType()
        {
            Type fallback = null;
            foreach (Assembly assembly in AppDomain.CurrentDomain.GetAssemblies())
            {
                Type type = assembly.GetType("Player");
                if (type == null || !typeof(Component).IsAssignableFrom(type))
                    continue;
                if (assembly.GetName().Name == "Assembly-CSharp")
                    return type;
                if (fallback == null)
                    fallback = type;
            }
            return fallback;
        }

        /// <summary>
        /// Replaces the player list with the current scene objects of playerType. It then drops
        /// per-player state and throttle times for IDs no longer present, so a respawned or new
        /// object starts fresh with no false damage from an old health value.
        /// </summary>
        private void RefreshPlayers()
        {
            players.Clear();
            UnityEngine.Object[] found = FindObjectsOfType(playerType);
            HashSet<int> current = new HashSet<int>();
            foreach (UnityEngine.Object o in found)
            {
                Component c = o as Component;
                if (c == null) continue;
                players.Add(c);
                current.Add(c.GetInstanceID());
            }
            List<int> stale = new List<int>();
            foreach (int id in states.Keys)
                if (!current.Contains(id))
                    stale.Add(id);
            foreach (int id in stale)
            {
                states.Remove(id);
                lastSpawn.Remove(id);
            }
            if (stale.Count > 0)
                Dbg("Removed " + stale.Count + " stale player entries.");

            // Hit directions expire here after 5 s, although TryGetHit already ignores them after
            // 1 s. This pruning only bounds the dictionary's size.
            List<int> oldHits = new List<int>();
            foreach (KeyValuePair<int, HitInfo> pair in hits)
                if (Time.unscaledTime - pair.Value.time > 5f)
                    oldHits.Add(pair.Key);
            foreach (int id in oldHits)
                hits.Remove(id);

            // The one-shot dump prints the members of the first player and of its "data" member,
            // if it has one. The setting is then switched back off so it does not repeat every
            // second.
            if (dumpMembers.Value && players.Count > 0)
            {
                DumpMembers(players[0], "Player");
                object data = ReadPath(players[0], "data");
                if (data != null) DumpMembers(data, "Player.data");
                dumpMembers.Value = false;
            }
        }

        /// <summary>
        /// Turns health drops between polls into blood. The first sighting of a player only records
        /// a baseline and emits nothing. A change from alive to dead queues a death burst;
        /// otherwise a drop of at least MinDamage queues a normal spray. Both use a 0.15 s delay.
        /// </summary>
        private void PollPlayers()
        {
            foreach (Component player in players)
            {
                if (player == null) continue;

                float health;
                // Players whose health cannot be read are skipped, and the warning is logged only
                // once per plugin lifetime.
                if (!TryReadHealth(player, out health))
                {
                    if (!warnedNoHealth)
                    {
                        warnedNoHealth = true;
                        Log.LogWarning("Could not read player health. Set [Debug] DumpPlayerMembers = true in the config and check the log.");
                    }
                    continue;
                }
                bool dead = ReadDead(player);

                int id = player.GetInstanceID();
                PlayerState state;
                if (!states.TryGetValue(id, out state))
                {
                    states[id] = new PlayerState { lastHealth = health, dead = dead };
                    continue;
                }

                // Healing gives a negative value, which never reaches MinDamage (default 1), so
                // healing produces no blood.
                float damage = state.lastHealth - health;
                // Death burst example: a final drop of 8 becomes max(8, 20) × 1.5 = 30. The burst
                // bypasses the throttle, so it still sprays even if the hook sprayed moments
                // before.
                if (dead && !state.dead && deathBurst.Value)
                    QueueBlood(player, Mathf.Max(damage, 20f) * 1.5f, 0.15f, true);
                else if (damage >= minDamage.Value)
                    QueueBlood(player, damage, 0.15f, false);

                state.lastHealth = health;
                state.dead = dead;
            }
        }

        /// <summary>
        /// True only when the game exposes a static field, or failing that a static property, named
        /// localPlayer that holds this same component. Any reflection error counts as not local.
        /// </summary>
        private bool IsLocal(Component player)
        {
            if (playerType == null) return false;
            try
            {
                object local = null;
                FieldInfo field = playerType.GetField("localPlayer", BindingFlags.Static | BindingFlags.Public | BindingFlags.NonPublic);
                if (field != null) local = field.GetValue(null);
                if (local == null)
                {
                    PropertyInfo prop = playerType.GetProperty("localPlayer", BindingFlags.Static | BindingFlags.Public | BindingFlags.NonPublic);
                    if (prop != null) local = prop.GetValue(null, null);
                }
                Component c = local as Component;
                return c != null && c == player;
            }
            catch { return false; }
        }

        /// <summary>
        /// Estimates the centre of the visible body from its enabled skinned renderers. Single
        /// renderers larger than 4 units are left out. The result is used only if the combined box
        /// is non-empty and smaller than 6 units; otherwise the position falls back to the
        /// transform plus HeightOffset.
        /// </summary>
        private Vector3 BodyPosition(Component player)
        {
            Vector3 fallback = player.transform.position + Vector3.up * heightOffset.Value;
            bool anyRenderer = false;
            Bounds all = new Bounds();
            foreach (SkinnedMeshRenderer r in player.GetComponentsInChildren<SkinnedMeshRenderer>())
            {
                if (r == null || !r.enabled) continue;
                if (r.bounds.size.magnitude > 4f) continue;
                if (!anyRenderer) { all = r.bounds; anyRenderer = true; }
                else all.Encapsulate(r.bounds);
            }
            Vector3 pos = fallback;
            if (anyRenderer && all.size.sqrMagnitude > 0.0001f && all.size.magnitude < 6f) pos = all.center;
            Dbg("Body position: " + pos.ToString("F1") + " (bounds " + (anyRenderer ? all.center.ToString("F1") : "none") + ", transform " + player.transform.position.ToString("F1") + ")");
            return pos;
        }

        /// <summary>
        /// For the local player with LocalBloodInFront on, blood appears 0.8 units in front of the
        /// camera and 0.15 below it, along the spray direction if known, so the player can see
        /// their own bleeding. Other players spray from the body centre, pushed 0.25 units along
        /// the spray.
        /// </summary>
        private Vector3 GetSpawnPosition(Component player, Vector3 spray, bool hasDir)
        {
            Camera cam = Camera.main;
            if (localInFront.Value && cam != null && IsLocal(player))
            {
                Vector3 dir = hasDir ? spray : cam.transform.forward;
                return cam.transform.position + dir * 0.8f + Vector3.down * 0.15f;
            }
            Vector3 body = BodyPosition(player);
            return hasDir ? body + spray * 0.25f : body;
        }

        /// <summary>
        /// Stores a unit vector pointing from the victim toward the damage source. A non-zero force
        /// points away from the source, so it is negated. Without one, a hit position gives the
        /// direction from the victim's origin to that point. When neither is usable, nothing is
        /// stored.
        /// </summary>
        internal static void RecordHit(object instance, Vector3 force, bool hasPos, Vector3 pos)
        {
            Component player = instance as Component;
            if (player == null) return;
            Vector3 toSource = Vector3.zero;
            if (force.sqrMagnitude > 0.0001f)
            {
                toSource = -force.normalized;
            }
            else if (hasPos)
            {
                Vector3 delta = pos - player.transform.position;
                if (delta.sqrMagnitude > 0.0001f) toSource = delta.normalized;
            }
            // Both valid results are unit length (squared length 1), so this only rejects the zero
            // vector left when neither branch produced a direction.
            if (toSource.sqrMagnitude < 0.5f) return;
            hits[player.GetInstanceID()] = new HitInfo { toSource = toSource, time = Time.unscaledTime };
        }

        /// <summary>
        /// Harmony postfix shared by all patched TakeDamage overloads; Harmony fills __instance,
        /// __args and __originalMethod. It guesses the arguments from their types. Damage is the
        /// first float, replaced once by an int or float whose parameter name contains "damage".
        /// The first Vector3 becomes the force and the second the position. Example:
        /// TakeDamage(float amount, Vector3 dir, Vector3 point) gives damage=amount, force=dir and
        /// position=point.
        /// </summary>
        internal static void PostfixAny(object __instance, object[] __args, MethodBase __originalMethod)
        {
            try
            {
                if (__args == null) return;
                ParameterInfo[] parameters = __originalMethod.GetParameters();
                float damage = 0f;
                bool hasDamage = false;
                bool damageIsNamed = false;
                Vector3 force = Vector3.zero;
                Vector3 position = Vector3.zero;
                bool hasForce = false;
                bool hasPosition = false;

                for (int i = 0; i < __args.Length && i < parameters.Length; i++)
                {
                    object arg = __args[i];
                    if (arg is float || arg is int)
                    {
                        bool named = parameters[i].Name != null && parameters[i].Name.IndexOf("damage", StringComparison.OrdinalIgnoreCase) >= 0;
                        // An int counts only when its parameter is named for damage, so counters
                        // or IDs are not read as damage.
                        if (arg is int && !named) continue;
                        if (!hasDamage || (named && !damageIsNamed))
                        {
                            damage = arg is float ? (float)arg : (int)arg;
                            hasDamage = true;
                            damageIsNamed = named;
                        }
                    }
                    else if (arg is Vector3)
                    {
                        if (!hasForce) { force = (Vector3)arg; hasForce = true; }
                        else if (!hasPosition) { position = (Vector3)arg; hasPosition = true; }
                    }
                }

                Component comp = __instance as Component;
                string victim = comp != null ? comp.name + "#" + comp.GetInstanceID() + " local=" + (Instance != null && Instance.IsLocal(comp)) : "null";
                Dbg("Damage hook: " + __originalMethod.Name + " damage=" + damage.ToString("F1") + " victim=" + victim);
                // Overloads without a usable damage argument are only logged; no direction or
                // blood comes from them.
                if (!hasDamage) return;
                // The direction must be recorded before NotifyDamage, because the queued spray
                // reads it through TryGetHit.
                RecordHit(__instance, force, hasPosition, position);
                NotifyDamage(__instance, damage);
            }
            catch (Exception e)
            {
                Log.LogWarning("PostfixAny error: " + e.Message);
            }
        }

        private static void NotifyDamage(object instance, float damage)
        {
            Component player = instance as Component;
            if (player != null && Instance != null)
                Instance.OnDamage(player, damage);
        }

        /// <summary>
        /// Blood from the hook is queued with no delay. Unlike the polling path, damage here comes
        /// from the call's argument and not from a health difference.
        /// </summary>
        internal void OnDamage(Component victim, float damage)
        {
            if (!enabled.Value || damage < minDamage.Value) return;
            QueueBlood(victim, damage, 0f, false);
        }

        /// <summary>
        /// Adds PostfixAny as a postfix to every concrete, non-generic instance method of the
        /// player type whose name contains TakeDamage, in any case. A patch that fails is logged
        /// and the others still go ahead. The patched flag is set first, so a failure is never
        /// retried.
        /// </summary>
        private void PatchPlayer()
        {
            if (patched || playerType == null) return;
            patched = true;
            Harmony harmony = new Harmony("CyteBex");
            MethodInfo postfix = typeof(BloodPlugin).GetMethod("PostfixAny", BindingFlags.Static | BindingFlags.Public | BindingFlags.NonPublic);
            int count = 0;
            foreach (MethodInfo method in playerType.GetMethods(BindingFlags.Public | BindingFlags.NonPublic | BindingFlags.Instance))
            {
                if (method.IsAbstract || method.ContainsGenericParameters) continue;
                if (method.Name.IndexOf("TakeDamage", StringComparison.OrdinalIgnoreCase) < 0) continue;
                try
                {
                    harmony.Patch(method, postfix: new HarmonyMethod(postfix));
                    count++;
                    Dbg(
                        "Hooked: " + method.Name + "(" +
                        string.Join(", ", Array.ConvertAll(method.GetParameters(), p => p.ParameterType.Name + " " + p.Name)) + ")");
                }
                catch (Exception e)
                {
                    Log.LogWarning("Patch failed (" + method.Name + "): " + e.Message);
                }
            }
            if (count == 0) Log.LogWarning("No TakeDamage methods found on " + playerType.FullName + " (hit direction may be unavailable).");
            else Log.LogInfo("Hooked " + count + " damage method(s).");
        }

        /// <summary>
        /// A direction is trusted for only 1 s after its hit. An older or missing entry means the
        /// spray is undirected.
        /// </summary>
        private bool TryGetHit(Component player, out Vector3 toSource)
        {
            toSource = Vector3.zero;
            HitInfo hit;
            if (!hits.TryGetValue(player.GetInstanceID(), out hit)) return false;
            if (Time.unscaledTime - hit.time > 1f) return false;
            toSource = hit.toSource;
            return true;
        }

        /// <summary>
        /// Every path into blood goes through this queue, so emission happens only inside Update,
        /// through ProcessBlood.
        /// </summary>
        private void QueueBlood(Component player, float damage, float delay, bool bypass)
        {
            pendingBlood.Add(new PendingBlood { due = Time.unscaledTime + delay, player = player, damage = damage, bypass = bypass });
        }

        /// <summary>
        /// Walks backwards so RemoveAt keeps the remaining indices valid. Items are dropped once
        /// due, even if their player has since been destroyed.
        /// </summary>
        private void ProcessBlood()
        {
            for (int i = pendingBlood.Count - 1; i >= 0; i--)
            {
                PendingBlood item = pendingBlood[i];
                if (Time.unscaledTime < item.due) continue;
                pendingBlood.RemoveAt(i);
                if (item.player == null) continue;
                EmitBlood(item.player, item.damage, item.bypass);
            }
        }

        /// <summary>
        /// Skips a victim sprayed less than 0.3 s ago, unless bypass is set; bypass is used only
        /// for the death burst. With SprayTowardsAttacker on, the spray points back at the source;
        /// otherwise it continues in the direction of the hit.
        /// </summary>
        private void EmitBlood(Component player, float damage, bool bypass)
        {
            int id = player.GetInstanceID();
            float last;
            if (!bypass && lastSpawn.TryGetValue(id, out last) && Time.unscaledTime - last < 0.3f) return;
            lastSpawn[id] = Time.unscaledTime;
            Vector3 toSource;
            bool hasDir = TryGetHit(player, out toSource);
            Vector3 spray = Vector3.zero;
            if (hasDir) spray = sprayTowardsAttacker.Value ? toSource : -toSource;
            Dbg("Blood victim: " + player.name + "#" + id + " local=" + IsLocal(player) + " at " + player.transform.position.ToString("F1"));
            Vector3 position = GetSpawnPosition(player, spray, hasDir);
            SpawnBlood(position, damage, player, spray, hasDir);
        }

        /// <summary>
        /// Emits one burst of chunks and, if floor blood is on, schedules decals from the same
        /// point. Chunk count is damage × 3 × Intensity, limited to between 10 and
        /// MaxParticlesPerHit (at least 10). Example: 25 damage at intensity 1 gives 75 chunks,
        /// while 2 damage gives 6, raised to 10.
        /// </summary>
        private void SpawnBlood(Vector3 position, float damage, Component source, Vector3 spray, bool hasDir)
        {
            if (intensity.Value <= 0f) return;
            ParticleSystem ps = RentSystem();
            if (ps == null) return;

            int count = Mathf.Clamp(Mathf.RoundToInt(damage * 3f * intensity.Value), 10, Mathf.Max(10, maxParticles.Value));
            // The layer is chosen from what the main camera renders, so the chunks are visible.
            ps.gameObject.layer = PickLayer();
            Dbg("Blood layer: " + ps.gameObject.layer + ", camera: " + (Camera.main != null ? Camera.main.name + " mask=" + Camera.main.cullingMask : "none"));

            ParticleSystem.CollisionModule collision = ps.collision;
            collision.enabled = collisionEnabled.Value;
            // The mask is set again on every spray because a pooled system may last have served
            // another victim, whose own colliders were excluded.
            collision.collidesWith = CollisionMask(source);

            ParticleSystemRenderer r = ps.GetComponent<ParticleSystemRenderer>();
            // Material is shared by all systems and decals. The per-spray colour goes into a
            // property block, set under both the URP (_BaseColor) and built-in (_Color) colour
            // names.
            Color c = Color.Lerp(BloodDark, BloodLight, UnityEngine.Random.value);
            propertyBlock.Clear();
            propertyBlock.SetColor("_BaseColor", c);
            propertyBlock.SetColor("_Color", c);
            r.SetPropertyBlock(propertyBlock);

            Dbg("Blood: damage " + damage.ToString("F1") + ", " + count + " chunks at " + position.ToString("F1") + (hasDir ? ", direction " + spray.ToString("F2") : ", no direction"));

            ParticleSystem.ShapeModule shape = ps.shape;
            // A directed spray uses a 35° cone aimed along spray; LookRotation needs a non-zero
            // vector, which hasDir guarantees. An undirected spray bursts out of a small sphere.
            if (hasDir)
            {
                shape.shapeType = ParticleSystemShapeType.Cone;
                shape.angle = 35f;
                shape.radius = 0.12f;
                shape.randomDirectionAmount = 0.15f;
                ps.transform.rotation = Quaternion.LookRotation(spray);
            }
            else
            {
                shape.shapeType = ParticleSystemShapeType.Sphere;
                shape.radius = 0.15f;
                shape.randomDirectionAmount = 0f;
                ps.transform.rotation = Quaternion.identity;
            }

            ps.transform.position = position;
            // Clearing first matters when RentSystem handed back a system still in use, so old
            // chunks disappear before the new burst. Emission rate is zero, so Emit is the only
            // source of particles.
            ps.Clear(true);
            ps.Play(true);
            ps.Emit(count);
            Dbg("Emitted: particleCount=" + ps.particleCount + ", active=" + ps.gameObject.activeInHierarchy
                + ", rendererEnabled=" + r.enabled + ", shader=" + (r.sharedMaterial != null ? r.sharedMaterial.shader.name : "none"));

            if (verboseLogging.Value) StartCoroutine(CheckParticles(ps, r));

            if (floorBlood.Value)
                ScheduleSplats(position, count, damage, source, spray, hasDir);
        }

        /// <summary>
        /// Verbose-only check, 0.2 s after emitting, that the burst still exists and where its
        /// bounds ended up.
        /// </summary>
        private IEnumerator CheckParticles(ParticleSystem ps, ParticleSystemRenderer renderer)
        {
            yield return new WaitForSeconds(0.2f);
            if (ps == null || renderer == null) yield break;
            Dbg("Check particles: particleCount=" + ps.particleCount + ", isVisible=" + renderer.isVisible
                + ", bounds center=" + renderer.bounds.center.ToString("F1") + " size=" + renderer.bounds.size.ToString("F1")
                + ", pos=" + ps.transform.position.ToString("F1"));
        }

        private IEnumerator CheckSplat(MeshRenderer mr)
        {
            yield return new WaitForSeconds(0.5f);
            if (mr == null) yield break;
            Dbg("Check splat: isVisible=" + mr.isVisible + ", enabled=" + mr.enabled + ", active=" + mr.gameObject.activeInHierarchy
                + ", scale=" + mr.transform.lossyScale.ToString("F2") + ", pos=" + mr.transform.position.ToString("F1"));
        }

        /// <summary>
        /// Decals are parented under a root that survives scene loads, so without this clear they
        /// would float in the new scene.
        /// </summary>
        private void OnSceneLoaded(Scene scene, LoadSceneMode loadMode)
        {
            ClearSplats();
        }

        /// <summary>
        /// Pending and growing entries are dropped without being placed. Records whose objects were
        /// already destroyed with their parent are skipped before destroying.
        /// </summary>
        private void ClearSplats()
        {
            pending.Clear();
            growing.Clear();
            foreach (SplatRecord record in splats)
                if (record.transform != null) Destroy(record.transform.gameObject);
            splats.Clear();
        }

        /// <summary>
        /// Casts rays from the spray origin to find surfaces for splats, plus one ray straight down
        /// from the body for a puddle. Ray count is a fifth of the chunk count, between 3 and 16.
        /// Splat base size grows with damage: for 25 damage, 75 chunks give 15 rays and a base of
        /// 0.6 + 25/30 ≈ 1.43 × SplatSize.
        /// </summary>
        private void ScheduleSplats(Vector3 origin, int particleCount, float damage, Component source, Vector3 spray, bool hasDir)
        {
            int attempts = Mathf.Clamp(particleCount / 5, 3, 16);
            int mask = CollisionMask(source);
            float baseSize = Mathf.Clamp(0.6f + damage / 30f, 0.6f, 2f) * splatSize.Value;

            if (puddles.Value)
            {
                Vector3 from = source != null ? BodyPosition(source) : origin;
                RaycastHit floorHit;
                // A puddle needs a floor within 6 units whose normal points mostly up (y > 0.5).
                // Walls and steep slopes get no puddle.
                if (Physics.Raycast(from, Vector3.down, out floorHit, 6f, mask, QueryTriggerInteraction.Ignore) && floorHit.normal.y > 0.5f)
                {
                    // For 25 damage the boost is 25/15 ≈ 1.67. That gives a puddle about 1.3–1.8 ×
                    // PuddleSize across, growing for about 3.7 s, after a delay of 0.4 s plus 0.05
                    // s per metre of drop.
                    float sizeBoost = Mathf.Clamp(damage / 15f, 0.6f, 3.5f);
                    pending.Add(new PendingSplat
                    {
                        puddle = true,
                        time = Time.time + 0.4f + floorHit.distance * PollInterval,
                        point = floorHit.point,
                        normal = floorHit.normal,
                        size = UnityEngine.Random.Range(0.8f, 1.1f) * sizeBoost * puddleSize.Value,
                        growTime = 2f + sizeBoost,
                        parent = floorHit.rigidbody != null ? floorHit.collider.transform : null
                    });
                }
            }

            for (int i = 0; i < attempts; i++)
            {
                // With a direction, about 60% of rays follow the spray with some jitter, mostly
                // tilted down. Of the rest, about 70% point mostly downward and the others run
                // roughly level. Each kind reaches a different distance: 6, 5 or 3.5 units.
                bool biased = hasDir && UnityEngine.Random.value < 0.6f;
                bool downward = !biased && UnityEngine.Random.value < 0.7f;
                Vector3 dir;
                if (biased) dir = spray + new Vector3(UnityEngine.Random.Range(-0.35f, 0.35f), UnityEngine.Random.Range(-0.7f, 0.1f), UnityEngine.Random.Range(-0.35f, 0.35f));
                else if (downward) dir = new Vector3(UnityEngine.Random.Range(-0.7f, 0.7f), -1f, UnityEngine.Random.Range(-0.7f, 0.7f));
                else dir = new Vector3(UnityEngine.Random.Range(-1f, 1f), UnityEngine.Random.Range(-0.3f, 0.4f), UnityEngine.Random.Range(-1f, 1f));
                dir.Normalize();

                float range = biased ? 6f : (downward ? 5f : 3.5f);
                RaycastHit hit;
                // A ray that hits nothing simply yields no splat, so the final count can be lower
                // than attempts.
                if (!Physics.Raycast(origin, dir, out hit, range, mask, QueryTriggerInteraction.Ignore))
                    continue;

                // Splats land 0.08 s later per metre travelled. Only spray-aligned ones carry a
                // stretch direction, which PlaceSplat uses to elongate them.
                pending.Add(new PendingSplat
                {
                    time = Time.time + hit.distance * 0.08f,
                    point = hit.point,
                    normal = hit.normal,
                    size = UnityEngine.Random.Range(0.18f, 0.5f) * baseSize,
                    stretch = biased ? spray : Vector3.zero,
                    parent = hit.rigidbody != null ? hit.collider.transform : null
                });
            }
        }

        /// <summary>
        /// Runs every frame in three passes. It places pending decals that are due, scales growing
        /// ones up, and shrinks and then destroys those at the end of their lifetime.
        /// </summary>
        private void UpdateSplats()
        {
            for (int i = pending.Count - 1; i >= 0; i--)
            {
                PendingSplat splat = pending[i];
                if (Time.time < splat.time) continue;
                pending.RemoveAt(i);
                PlaceSplat(splat);
            }

            for (int i = growing.Count - 1; i >= 0; i--)
            {
                SplatRecord record = growing[i];
                if (record.transform == null) { growing.RemoveAt(i); continue; }
                // Smoothstep growth from 10% to full size. Halfway through growTime, t = 0.5 gives
                // smooth 0.5 and a scale of 0.55.
                float t = Mathf.Clamp01((Time.time - record.born) / record.growTime);
                float smooth = t * t * (3f - 2f * t);
                float scale = Mathf.Lerp(0.1f, 1f, smooth);
                record.transform.localScale = new Vector3(record.size * scale, 1f, record.size * record.aspect * scale);
                if (t >= 1f) growing.RemoveAt(i);
            }

            // The lifetime is converted from minutes to seconds. Zero or less keeps decals
            // forever, and anything positive is raised to at least 5 s.
            float lifetime = splatLifetime.Value * 60f;
            if (lifetime <= 0f) return;
            lifetime = Mathf.Max(lifetime, 5f);
            for (int i = 0; i < splats.Count; )
            {
                SplatRecord record = splats[i];
                if (record.transform == null) { splats.RemoveAt(i); continue; }
                float age = Time.time - record.born;
                // Because splats is in placement order, the first splat not yet in its final 3
                // seconds means none after it are either, so the scan stops here.
                if (age < lifetime - 3f) break;
                if (age >= lifetime)
                {
                    Destroy(record.transform.gameObject);
                    splats.RemoveAt(i);
                    continue;
                }
                // Over the last 3 seconds the scale falls linearly from 1 to 0. For example, 1.5 s
                // before expiry it is 0.5.
                float shrink = (lifetime - age) / 3f;
                record.transform.localScale = new Vector3(record.size * shrink, 1f, record.size * record.aspect * shrink);
                i++;
            }
        }

        /// <summary>
        /// Parenting to an object only keeps the intended decal size if its world scale is about 1
        /// (within 0.05) on every axis.
        /// </summary>
        private static bool HasUnitScale(Transform t)
        {
            Vector3 s = t.lossyScale;
            return Mathf.Abs(s.x - 1f) < 0.05f && Mathf.Abs(s.y - 1f) < 0.05f && Mathf.Abs(s.z - 1f) < 0.05f;
        }

        /// <summary>
        /// Builds a flat decal object on a camera-visible layer, using the shared material and no
        /// shadows. The mesh it gets here is replaced when PlaceSplat uses it.
        /// </summary>
        private SplatRecord CreateSplat()
        {
            GameObject obj = new GameObject("BloodSplat");
            obj.layer = PickLayer();
            MeshFilter filter = obj.AddComponent<MeshFilter>();
            filter.sharedMesh = GetBlobMesh(UnityEngine.Random.Range(0, 4));
            MeshRenderer renderer = obj.AddComponent<MeshRenderer>();
            renderer.sharedMaterial = GetMaterial();
            renderer.shadowCastingMode = ShadowCastingMode.Off;
            renderer.receiveShadows = false;
            renderer.allowOcclusionWhenDynamic = false;
            return new SplatRecord { transform = obj.transform, renderer = renderer, filter = filter };
        }

        /// <summary>
        /// At the MaxBloodSplats limit (at least 10), the oldest record is moved and reused instead
        /// of making a new object. A record whose object is already gone is replaced with a fresh
        /// one. It is then taken out of growing, because a reused record might still be listed
        /// there.
        /// </summary>
        private void PlaceSplat(PendingSplat s)
        {
            SplatRecord record;
            if (splats.Count >= Mathf.Max(10, maxSplats.Value))
            {
                record = splats[0];
                splats.RemoveAt(0);
                if (record.transform == null) record = CreateSplat();
            }
            else
            {
                record = CreateSplat();
            }
            growing.Remove(record);

            Transform t = record.transform;
            record.filter.sharedMesh = s.puddle ? GetPuddleMesh(UnityEngine.Random.Range(0, 3)) : GetBlobMesh(UnityEngine.Random.Range(0, 4));
            Transform parent = (s.parent != null && HasUnitScale(s.parent)) ? s.parent : decalRoot;
            // Parenting keeps local values, and the world position and rotation are set right
            // after, so any parent transform does not shift the decal.
            t.SetParent(parent, false);
            if (s.puddle)
            {
                // The height offset cycles through 30 steps: 0.005 to about 0.0094 above the
                // surface for puddles, and 0.01 to about 0.0216 for splats. This puts overlapping
                // decals at slightly different heights instead of the same plane, and keeps splats
                // above puddles.
                puddleCounter = (puddleCounter + 1) % 30;
                t.position = s.point + s.normal * (0.005f + puddleCounter * 0.00015f);
            }
            else
            {
                splatCounter = (splatCounter + 1) % 30;
                t.position = s.point + s.normal * (0.01f + splatCounter * 0.0004f);
            }

            // The spray is flattened onto the surface. If enough remains, the decal's local z
            // points along it and is made 1.6 times longer. Otherwise the decal faces the surface
            // normal with a random spin.
            Vector3 stretch = Vector3.ProjectOnPlane(s.stretch, s.normal);
            float aspect = 1f;
            if (stretch.sqrMagnitude > 0.01f)
            {
                t.rotation = Quaternion.LookRotation(stretch.normalized, s.normal);
                aspect = 1.6f;
            }
            else
            {
                t.rotation = Quaternion.FromToRotation(Vector3.up, s.normal) * Quaternion.Euler(0f, UnityEngine.Random.value * 360f, 0f);
            }
            // Growing decals start at 10% size and the growing pass scales them up. Plain splats
            // have growTime 0 and appear at full size.
            float popScale = s.growTime > 0f ? 0.1f : 1f;
            t.localScale = new Vector3(s.size * popScale, 1f, s.size * aspect * popScale);

            Color c = s.puddle ? Color.Lerp(PuddleDark, PuddleLight, UnityEngine.Random.value) : Color.Lerp(SplatDark, SplatLight, UnityEngine.Random.value);
            propertyBlock.Clear();
            propertyBlock.SetColor("_BaseColor", c);
            propertyBlock.SetColor("_Color", c);
            record.renderer.SetPropertyBlock(propertyBlock);

            record.size = s.size;
            record.aspect = aspect;
            record.born = Time.time;
            record.growTime = s.growTime;
            if (s.growTime > 0f) growing.Add(record);
            t.gameObject.SetActive(true);
            splats.Add(record);
            Dbg("Splat placed: " + (s.puddle ? "puddle" : "splat") + " at " + s.point.ToString("F1") + ", size " + s.size.ToString("F2") + ", parent " + parent.name);
            if (verboseLogging.Value) StartCoroutine(CheckSplat(record.renderer));
        }

        /// <summary>
        /// Four blob meshes are built on first use with fixed seeds 1000, 1037, 1074 and 1111, so
        /// the shapes are the same in every session. They are shared by all splats.
        /// </summary>
        private Mesh GetBlobMesh(int index)
        {
            while (blobMeshes.Count < 4)
                blobMeshes.Add(CreateBlobMesh(1000 + blobMeshes.Count * 37));
            return blobMeshes[Mathf.Clamp(index, 0, blobMeshes.Count - 1)];
        }

        /// <summary>
        /// Three puddle meshes with seeds 5000, 5053 and 5106 are built on first use and shared by
        /// all puddles.
        /// </summary>
        private Mesh GetPuddleMesh(int index)
        {
            while (puddleMeshes.Count < 3)
                puddleMeshes.Add(CreatePuddleMesh(5000 + puddleMeshes.Count * 53));
            return puddleMeshes[Mathf.Clamp(index, 0, puddleMeshes.Count - 1)];
        }

        /// <summary>
        /// Builds a puddle as one large irregular disc of radius about 0.5 with 28 rim points, plus
        /// 2 to 4 smaller lobes that overlap its edge. All lie flat in the XZ plane with up
        /// normals. UVs are all zero because the material is drawn in a flat colour.
        /// </summary>
        private static Mesh CreatePuddleMesh(int seed)
        {
            System.Random rng = new System.Random(seed);
            List<Vector3> verts = new List<Vector3>();
            List<Vector3> norms = new List<Vector3>();
            List<int> tris = new List<int>();
            AddBlob(verts, norms, tris, Vector3.zero, 0.5f, 28, rng, 0.22f);
            int extra = 2 + rng.Next(3);
            for (int i = 0; i < extra; i++)
            {
                float angle = (float)(rng.NextDouble() * Math.PI * 2.0);
                float dist = 0.18f + (float)rng.NextDouble() * 0.15f;
                float rad = 0.28f + (float)rng.NextDouble() * 0.12f;
                AddBlob(verts, norms, tris, new Vector3(Mathf.Cos(angle) * dist, 0f, Mathf.Sin(angle) * dist), rad, 20, rng, 0.2f);
            }
            Mesh mesh = new Mesh();
            mesh.name = "BloodPuddle";
            mesh.SetVertices(verts);
            mesh.SetNormals(norms);
            mesh.uv = new Vector2[verts.Count];
            mesh.SetTriangles(tris, 0);
            mesh.RecalculateBounds();
            return mesh;
        }

        /// <summary>
        /// Builds a splat as a 16-point irregular disc with 3 to 5 small droplets placed 0.55 to
        /// 0.9 from its centre, so droplets sit around the main disc's rim.
        /// </summary>
        private static Mesh CreateBlobMesh(int seed)
        {
            System.Random rng = new System.Random(seed);
            List<Vector3> verts = new List<Vector3>();
            List<Vector3> norms = new List<Vector3>();
            List<int> tris = new List<int>();
            AddBlob(verts, norms, tris, Vector3.zero, 0.5f, 16, rng, 0.45f);
            int sats = 3 + rng.Next(3);
            for (int i = 0; i < sats; i++)
            {
                float angle = (float)(rng.NextDouble() * Math.PI * 2.0);
                float dist = 0.55f + (float)rng.NextDouble() * 0.35f;
                float rad = 0.04f + (float)rng.NextDouble() * 0.07f;
                AddBlob(verts, norms, tris, new Vector3(Mathf.Cos(angle) * dist, 0f, Mathf.Sin(angle) * dist), rad, 8, rng, 0.25f);
            }
            Mesh mesh = new Mesh();
            mesh.name = "BloodBlob";
            mesh.SetVertices(verts);
            mesh.SetNormals(norms);
            mesh.uv = new Vector2[verts.Count];
            mesh.SetTriangles(tris, 0);
            mesh.RecalculateBounds();
            return mesh;
        }

        /// <summary>
        /// Appends one flat triangle fan: a centre vertex, then segment rim vertices at evenly
        /// spaced angles. Rim radius is radius × (1 − irregularity + irregularity × rand × 1.4).
        /// With irregularity 0.45 this ranges from 0.55 to about 1.18 × radius, and every fourth
        /// point may be pushed out up to 35% further. Indices are offset by the vertex count on
        /// entry, so several fans can share one mesh.
        /// </summary>
        private static void AddBlob(List<Vector3> verts, List<Vector3> norms, List<int> tris, Vector3 center, float radius, int segments, System.Random rng, float irregularity)
        {
            int start = verts.Count;
            verts.Add(center);
            norms.Add(Vector3.up);
            for (int i = 0; i < segments; i++)
            {
                float angle = i * Mathf.PI * 2f / segments;
                float r = radius * (1f - irregularity + irregularity * (float)rng.NextDouble() * 1.4f);
                if (i % 4 == 0) r *= 1f + 0.35f * (float)rng.NextDouble();
                verts.Add(center + new Vector3(Mathf.Cos(angle) * r, 0f, Mathf.Sin(angle) * r));
                norms.Add(Vector3.up);
            }
            for (int i = 0; i < segments; i++)
            {
                int a = start + 1 + i;
                // The modulo closes the fan by joining the last rim vertex back to the first.
                int b = start + 1 + (i + 1) % segments;
                tris.Add(start);
                tris.Add(b);
                tris.Add(a);
            }
        }

        /// <summary>
        /// Prefers layer 0 if the main camera draws it; otherwise it takes the lowest layer the
        /// camera draws. With no main camera every layer counts, so the result is 0.
        /// </summary>
        private static int PickLayer()
        {
            Camera cam = Camera.main;
            int mask = cam != null ? cam.cullingMask : ~0;
            if ((mask & (1 << 0)) != 0) return 0;
            for (int i = 0; i < 32; i++)
                if ((mask & (1 << i)) != 0) return i;
            return 0;
        }

        /// <summary>
        /// Lets chunks and decal rays ignore the victim's own colliders. If those colliders are on
        /// layers 8 and 9, the mask is everything except those two layers. A null source, or any
        /// collider on layer 0, gives a mask of everything.
        /// </summary>
        private static int CollisionMask(Component source)
        {
            if (source == null) return ~0;
            int used = 0;
            foreach (Collider c in source.GetComponentsInChildren<Collider>())
                used |= 1 << c.gameObject.layer;
            if ((used & (1 << 0)) != 0) return ~0; // source on Default layer -> collide with everything
            return ~used;
        }

        /// <summary>
        /// Prunes destroyed systems, then returns the first one that has finished playing. Failing
        /// that, it creates a new one while fewer than 12 exist. Beyond that, it hands out systems
        /// in rotation even though they are busy, and SpawnBlood clears them before reuse.
        /// </summary>
        private ParticleSystem RentSystem()
        {
            pool.RemoveAll(p => p == null);
            foreach (ParticleSystem p in pool)
                if (!p.IsAlive(true))
                    return p;
            if (pool.Count < MaxSystems)
            {
                ParticleSystem p = CreateSystem();
                if (p != null) pool.Add(p);
                return p;
            }
            reuseIndex = (reuseIndex + 1) % pool.Count;
            return pool[reuseIndex];
        }

        /// <summary>
        /// Configures a one-shot system that emits only on demand. It draws pooled chunk meshes
        /// that fall under 1.5× gravity, tumble, bounce once or twice off the world and shrink away
        /// in the last quarter of a 1 to 2.5 s life. SizeMultiplier is read only here, so a change
        /// applies only to systems created afterwards.
        /// </summary>
        private ParticleSystem CreateSystem()
        {
            GameObject obj = new GameObject("BloodSplatter");
            obj.transform.SetParent(poolRoot, false);
            ParticleSystem ps = obj.AddComponent<ParticleSystem>();
            // New particle systems may start playing by default, so it is stopped and cleared
            // before playOnAwake is turned off.
            ps.Stop(true, ParticleSystemStopBehavior.StopEmittingAndClear);

            float size = sizeMultiplier.Value;

            ParticleSystem.MainModule main = ps.main;
            main.playOnAwake = false;
            main.duration = 0.5f;
            main.loop = false;
            main.maxParticles = 400;
            main.startLifetime = new ParticleSystem.MinMaxCurve(1.0f, 2.5f);
            main.startSpeed = new ParticleSystem.MinMaxCurve(1.5f, 5f);
            main.startSize = new ParticleSystem.MinMaxCurve(0.05f * size, 0.15f * size);
            main.startColor = Color.white;
            main.gravityModifier = 1.5f;
            main.simulationSpace = ParticleSystemSimulationSpace.World;
            main.startRotation3D = true;
            // Start rotations span a full turn (0 to 2π radians) on each axis, so no two chunks
            // share an orientation.
            main.startRotationX = new ParticleSystem.MinMaxCurve(0f, 6.2832f);
            main.startRotationY = new ParticleSystem.MinMaxCurve(0f, 6.2832f);
            main.startRotationZ = new ParticleSystem.MinMaxCurve(0f, 6.2832f);

            ParticleSystem.EmissionModule emission = ps.emission;
            emission.rateOverTime = 0f;

            ParticleSystem.ShapeModule shape = ps.shape;
            shape.shapeType = ParticleSystemShapeType.Sphere;
            shape.radius = 0.15f;

            ParticleSystem.CollisionModule col = ps.collision;
            col.enabled = collisionEnabled.Value;
            col.type = ParticleSystemCollisionType.World;
            col.mode = ParticleSystemCollisionMode.Collision3D;
            col.quality = ParticleSystemCollisionQuality.Low;
            col.enableDynamicColliders = false;
            col.dampen = 0.6f;
            col.lifetimeLoss = 0.1f;

            ParticleSystem.RotationOverLifetimeModule ror = ps.rotationOverLifetime;
            ror.enabled = true;
            ror.separateAxes = true;
            ror.x = new ParticleSystem.MinMaxCurve(-4f, 4f);
            ror.y = new ParticleSystem.MinMaxCurve(-4f, 4f);
            ror.z = new ParticleSystem.MinMaxCurve(-4f, 4f);

            ParticleSystem.SizeOverLifetimeModule sol = ps.sizeOverLifetime;
            sol.enabled = true;
            // The curve keeps full size until 75% of the lifetime and then shrinks linearly to
            // nothing.
            sol.size = new ParticleSystem.MinMaxCurve(1f, new AnimationCurve(
                new Keyframe(0f, 1f),
                new Keyframe(0.75f, 1f),
                new Keyframe(1f, 0f)));

            ParticleSystemRenderer r = ps.GetComponent<ParticleSystemRenderer>();
            r.renderMode = ParticleSystemRenderMode.Mesh;
            r.mesh = GetChunkMesh();
            r.sharedMaterial = GetMaterial();
            r.shadowCastingMode = ShadowCastingMode.Off;
            r.receiveShadows = false;
            r.enableGPUInstancing = false;
            r.allowOcclusionWhenDynamic = false;

            return ps;
        }

        private Mesh GetChunkMesh()
        {
            if (chunkMesh == null)
                chunkMesh = CreateRoundedCube();
            return chunkMesh;
        }

        /// <summary>
        /// Builds a cube with rounded edges out of six 5×5 vertex grids. Each grid point on the
        /// 0..4 cube is clamped to the inner 1..3 core and pushed out one unit along its offset
        /// from the core. Then everything is scaled by 1/4 and centred, so the mesh fits within
        /// ±0.5. A face centre such as (4,2,2) maps to (0.5,0,0), while corners round off along
        /// diagonal normals.
        /// </summary>
        private static Mesh CreateRoundedCube()
        {
            // Faces come in pairs: the positive face starts at 4 on its axis and the negative one
            // at 0. The u and v axes span the other two directions.
            Vector3[] starts = new Vector3[]
            {
                new Vector3(4f, 0f, 0f), new Vector3(0f, 0f, 0f),
                new Vector3(0f, 4f, 0f), new Vector3(0f, 0f, 0f),
                new Vector3(0f, 0f, 4f), new Vector3(0f, 0f, 0f)
            };
            Vector3[] uAxis = new Vector3[]
            {
                Vector3.up, Vector3.up, Vector3.right,
                Vector3.right, Vector3.right, Vector3.right
            };
            Vector3[] vAxis = new Vector3[]
            {
                Vector3.forward, Vector3.forward, Vector3.forward,
                Vector3.forward, Vector3.up, Vector3.up
            };
            Vector3[] normals = new Vector3[]
            {
                Vector3.right, Vector3.left, Vector3.up,
                Vector3.down, Vector3.forward, Vector3.back
            };

            List<Vector3> verts = new List<Vector3>();
            List<Vector3> norms = new List<Vector3>();
            List<Vector2> uvs = new List<Vector2>();
            List<int> tris = new List<int>();

            for (int f = 0; f < 6; f++)
            {
                int start = verts.Count;
                for (int v = 0; v <= 4; v++)
                {
                    for (int u = 0; u <= 4; u++)
                    {
                        Vector3 pos = starts[f] + uAxis[f] * u + vAxis[f] * v;
                        Vector3 core = new Vector3(Mathf.Clamp(pos.x, 1f, 3f), Mathf.Clamp(pos.y, 1f, 3f), Mathf.Clamp(pos.z, 1f, 3f));
                        Vector3 offset = (pos - core).normalized;
                        verts.Add((core + offset) / 4f - new Vector3(0.5f, 0.5f, 0.5f));
                        // The normal is the unit offset from the core, which gives smooth shading
                        // across the rounded edges.
                        norms.Add(offset);
                        uvs.Add(new Vector2(u / 4f, v / 4f));
                    }
                }
                // Faces whose u × v points against their outward normal get the reverse triangle
                // order, so all six faces wind the same way relative to the outside.
                bool flip = Vector3.Dot(Vector3.Cross(uAxis[f], vAxis[f]), normals[f]) < 0f;
                for (int v = 0; v < 4; v++)
                {
                    for (int u = 0; u < 4; u++)
                    {
                        // Grid rows are 5 vertices wide, so c and d are the points directly above
                        // a and b.
                        int a = start + v * 5 + u;
                        int b = a + 1;
                        int c = a + 5;
                        int d = c + 1;
                        if (!flip)
                        {
                            tris.Add(a); tris.Add(b); tris.Add(c);
                            tris.Add(b); tris.Add(d); tris.Add(c);
                        }
                        else
                        {
                            tris.Add(a); tris.Add(c); tris.Add(b);
                            tris.Add(b); tris.Add(c); tris.Add(d);
                        }
                    }
                }
            }

            Mesh mesh = new Mesh();
            mesh.name = "BloodChunk";
            mesh.SetVertices(verts);
            mesh.SetNormals(norms);
            mesh.SetUVs(0, uvs);
            mesh.SetTriangles(tris, 0);
            mesh.RecalculateBounds();
            return mesh;
        }

        /// <summary>
        /// Creates the shared material once and caches it. It tries the configured shader first,
        /// then the built-in list, and sets the base colours and, where present, smoothness and
        /// metallic values. If no named shader is usable, it copies the material of any loaded
        /// particle renderer. Returns null only when neither works, and a null result is not
        /// cached, so the search repeats on the next call.
        /// </summary>
        private Material GetMaterial()
        {
            if (bloodMaterial != null) return bloodMaterial;

            List<string> names = new List<string>();
            if (shaderOverride != null && !string.IsNullOrEmpty(shaderOverride.Value))
                names.Add(shaderOverride.Value);
            names.AddRange(ShaderNames);

            foreach (string name in names)
            {
                Shader shader = Shader.Find(name);
                if (shader == null || !shader.isSupported) continue;
                bloodMaterial = new Material(shader);
                bloodMaterial.name = "BloodMaterial";
                if (bloodMaterial.HasProperty("_BaseColor")) bloodMaterial.SetColor("_BaseColor", BloodDark);
                if (bloodMaterial.HasProperty("_Color")) bloodMaterial.SetColor("_Color", BloodDark);
                if (bloodMaterial.HasProperty("_Smoothness")) bloodMaterial.SetFloat("_Smoothness", 0.7f);
                if (bloodMaterial.HasProperty("_Metallic")) bloodMaterial.SetFloat("_Metallic", 0f);
                Dbg("Blood shader: " + name);
                return bloodMaterial;
            }

            foreach (ParticleSystemRenderer renderer in Resources.FindObjectsOfTypeAll<ParticleSystemRenderer>())
            {
                if (renderer == null || renderer.sharedMaterial == null) continue;
                bloodMaterial = new Material(renderer.sharedMaterial);
                Log.LogWarning("No standard shader found, using game material: " + renderer.sharedMaterial.name);
                return bloodMaterial;
            }

            Log.LogError("No suitable shader found - blood may render pink.");
            return null;
        }

        /// <summary>
        /// Looks for an instance field first, then a property of that name, public or non-public.
        /// The result is cached per type and name.
        /// </summary>
        private static MemberInfo FindMember(Type t, string name)
        {
            string key = t.FullName + "." + name;
            MemberInfo cached;
            if (memberCache.TryGetValue(key, out cached)) return cached;
            MemberInfo f = t.GetField(name, Flags);
            if (f == null) f = t.GetProperty(name, Flags);
            memberCache[key] = f;
            return f;
        }

        /// <summary>
        /// Follows a dotted path one member at a time from the runtime type of each step. For
        /// example, "data.health" reads player.data and then its health. A missing member, a null
        /// value in the middle, or a throwing getter all give null.
        /// </summary>
        private static object ReadPath(object root, string path)
        {
            object obj = root;
            foreach (string part in path.Split('.'))
            {
                if (obj == null) return null;
                MemberInfo m = FindMember(obj.GetType(), part);
                if (m == null) return null;
                try
                {
                    FieldInfo f = m as FieldInfo;
                    obj = f != null ? f.GetValue(obj) : ((PropertyInfo)m).GetValue(obj, null);
                }
                catch { return null; }
            }
            return obj;
        }

        /// <summary>
        /// Only float, double and int are accepted; any other type, including null, is treated as
        /// unreadable.
        /// </summary>
        private static bool ToFloat(object o, out float value)
        {
            value = 0f;
            if (o is float) { value = (float)o; return true; }
            if (o is double) { value = (float)(double)o; return true; }
            if (o is int) { value = (int)o; return true; }
            return false;
        }

        /// <summary>
        /// The cached path is tried first. If it stops working, every candidate is probed again,
        /// and the one that succeeds replaces the cache.
        /// </summary>
        private bool TryReadHealth(Component player, out float health)
        {
            health = 0f;
            if (healthPath != null && ToFloat(ReadPath(player, healthPath), out health)) return true;
            foreach (string path in HealthPaths)
            {
                if (ToFloat(ReadPath(player, path), out health))
                {
                    healthPath = path;
                    Dbg("Health read via: " + path);
                    return true;
                }
            }
            return false;
        }

        /// <summary>
        /// Unlike health, the death path is never probed again once found. A non-bool result from
        /// it counts as alive.
        /// </summary>
        private bool ReadDead(Component player)
        {
            if (deadPath != null)
            {
                object o = ReadPath(player, deadPath);
                return o is bool && (bool)o;
            }
            foreach (string path in DeadPaths)
            {
                object o = ReadPath(player, path);
                if (o is bool)
                {
                    deadPath = path;
                    Dbg("Death flag read via: " + path);
                    return (bool)o;
                }
            }
            return false;
        }

        /// <summary>
        /// Logs the type's instance field and property names and types, public and non-public, so
        /// the right health or death path can be found.
        /// </summary>
        private static void DumpMembers(object obj, string label)
        {
            Type t = obj.GetType();
            Log.LogInfo("---- Members of " + label + " (" + t.FullName + ") ----");
            foreach (FieldInfo f in t.GetFields(Flags))
                Log.LogInfo("  Field    " + f.FieldType.Name + " " + f.Name);
            foreach (PropertyInfo p in t.GetProperties(Flags))
                Log.LogInfo("  Property " + p.PropertyType.Name + " " + p.Name);
        }

        /// <summary>
        /// Last polled values for one player, used to tell damage and the alive-to-dead change from
        /// the previous poll.
        /// </summary>
        private sealed class PlayerState { public float lastHealth; public bool dead; }
        /// <summary>
        /// A decal waiting to be placed. A growTime of 0 means it appears at full size, and a
        /// stretch of zero means it gets a random spin.
        /// </summary>
        private sealed class PendingSplat { public float time; public Vector3 point; public Vector3 normal; public float size; public Transform parent; public Vector3 stretch; public bool puddle; public float growTime; }
        /// <summary>
        /// A placed decal. Size and aspect are kept so the growing and fading passes can rebuild
        /// its scale; born is in Time.time.
        /// </summary>
        private sealed class SplatRecord { public Transform transform; public MeshRenderer renderer; public float size; public float aspect; public float born; public float growTime; public MeshFilter filter; }
        /// <summary>
        /// Queued blood; due is in unscaled time, and bypass skips the per-victim throttle.
        /// </summary>
        private sealed class PendingBlood { public float due; public Component player; public float damage; public bool bypass; }
        /// <summary>
        /// A recorded hit: the unit direction toward the source and the unscaled time it was
        /// recorded, checked against the 1 s and 5 s limits.
        /// </summary>
        private sealed class HitInfo { public Vector3 toSource; public float time; }
    }
}
