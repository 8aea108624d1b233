/*
 * Runs an in-game self test of the monster leash inside a real game session. TryStart checks the
 * environment variables and the -savedir argument and only then adds the component. Start
 * subscribes to the Unity log and launches Run, which creates a local world or joins a server
 * before WorldTest runs each flagged scene in turn. Each scene calls Stage to move the player to
 * its own cleared spot, spawns creatures with SpawnWild or SpawnTame, sets config values and the
 * static ForcePull seam, and records outcomes with Check and Note. Every coroutine is wrapped in
 * Safe, so an exception fails only that step, and the report is rewritten after every check so it
 * survives a crash.
 */
using System;
using System.Collections;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using System.Text;
using UnityEngine;
using HarmonyLib;
using MonsterLeash.Core;
using MonsterLeash.Gameplay;
using BepInEx.Configuration;
using Leash = AnimalLeash.Gameplay.Leash;

namespace MonsterLeash.Dev
{
    /// <summary>In-game test: starts only when the environment variable MLEASH_SELFTEST
    /// names an output folder and the game runs with -savedir. Nothing runs in the normal client.
    /// Each part runs when MLEASH_SELFTEST_ followed by its name is 1: WORLD (enter a local test
    /// world), RESEARCH, RULES, LEAD, FREE, BOSS, FIGHT, CRAFT, GROW, REMOTE, MP, BEARWALK, LOOK;
    /// PHOTO keeps the full textures. MLEASH_SELFTEST_JOIN names a dedicated server to join instead.
    /// Reports and screenshots land in that folder; the game closes at the end.</summary>
    public class SelfTest : MonoBehaviour
    {
        /// <summary>
        /// Report lines in the order they were added. Flush writes the whole list to report.txt and
        /// replaces the file each time, so the file always holds everything recorded so far,
        /// including copied log errors.
        /// </summary>
        private readonly List<string> _report = new List<string>();
        /// <summary>
        /// Objects this component instantiated. Stage destroys the ones still alive through
        /// ZNetScene and empties the list before it builds the next scene, so creatures from one
        /// scene do not carry over into the next.
        /// </summary>
        private readonly List<GameObject> _spawned = new List<GameObject>();
        /// <summary>
        /// Output folder taken from MLEASH_SELFTEST. TryStart sets it right after adding the
        /// component, before Unity calls Start, which creates the folder.
        /// </summary>
        private string _out;
        /// <summary>
        /// Counters raised by Check, and by Safe when a step throws. Run writes them as the final
        /// RESULT line.
        /// </summary>
        private int _pass, _fail;
        /// <summary>
        /// While this is set, failed checks count in _softFail and are reported as SOFT instead of
        /// FAIL.
        /// </summary>
        private bool _soft;
        private int _softFail;

        /// <summary>Seam for tests: with it set, a wild creature's pulls use this answer
        /// (true: it breaks free) instead of the real roll. Only the dev tests ever set it.</summary>
        public static Func<Wild, bool, bool> ForcePull;

        // what the multiplayer test server is configured with
        private const float MpStruggleSeconds = 30f;
        private const int MpStruggles = 3;
        /// <summary>
        /// Expected literal values. Cfg.Ranks must equal MpRanks exactly as text. MpRank4 is parsed
        /// with RecipeText.Parse and compared item by item with the client's rank 4 workbench
        /// recipe.
        /// </summary>
        private const string MpRanks = "Troll:3";
        private const string MpRank4 = "Bronze:5,TrollHide:3,BjornHide:1";

        /// <summary>
        /// Static, so the Harmony patches from ProbeSlips are applied at most once per process,
        /// however often the multiplayer scene calls it.
        /// </summary>
        private static Harmony _probe;
        /// <summary>
        /// Centre of the first stage. Vector3.zero means it has not been chosen yet, and every
        /// later stage is laid out relative to it.
        /// </summary>
        private Vector3 _home;
        /// <summary>
        /// Centre of the current stage. Stage writes it as its last step, and each scene reads it
        /// right after yielding Stage.
        /// </summary>
        private Vector3 _stage;

        /// <summary>
        /// Does nothing unless MLEASH_SELFTEST is set and a non-empty -savedir argument is present.
        /// Only when both hold is the component added to the host.
        /// </summary>
        public static void TryStart(GameObject host)
        {
            string dir = Environment.GetEnvironmentVariable("MLEASH_SELFTEST");
            if (string.IsNullOrEmpty(dir)) return;
            Application.runInBackground = true; // keep going while this window is not focused
            // The test's saves go to the folder given with -savedir (Utils.SetSaveDataPath);
            // without -savedir the self test does not start.
            string[] args = Environment.GetCommandLineArgs();
            bool scratch = false;
            // The loop stops one short of the end, so args[i + 1] always exists. If -savedir
            // appears more than once, each occurrence sets the save path and the last one wins.
            for (int i = 0; i < args.Length - 1; i++)
                if (args[i] == "-savedir" && !string.IsNullOrEmpty(args[i + 1]))
                { Directory.CreateDirectory(args[i + 1]); Utils.SetSaveDataPath(args[i + 1]); scratch = true; }
            // Returns before AddComponent, so no SelfTest exists and Start and Run never happen.
            // Only the error line appears in the plugin log.
            if (!scratch) { MonsterLeashPlugin.Log.LogError("Self test needs -savedir <scratch folder>; not starting it."); return; }
            // Without the photo run the shots need no full-size textures; the real game keeps its settings.
            if (!Flag("PHOTO")) QualitySettings.globalTextureMipmapLimit = 1;
            // Start runs some time after AddComponent returns, so _out is already set when Start
            // creates the folder and opens the report path.
            host.AddComponent<SelfTest>()._out = dir;
        }

        /// <summary>
        /// A part is on only when its variable is exactly the text 1. An unset variable, or any
        /// other value such as true, leaves it off.
        /// </summary>
        private static bool Flag(string name) => (Environment.GetEnvironmentVariable("MLEASH_SELFTEST_" + name) ?? "") == "1";

        /// <summary>
        /// Creates the output folder, starts copying errors from the Unity log into the report,
        /// then launches the main coroutine.
        /// </summary>
        private void Start()
        {
            Directory.CreateDirectory(_out);
            Application.logMessageReceived += OnLog;
            StartCoroutine(Run());
        }

        /// <summary>
        /// Errors and exceptions from anywhere in the game are copied into the report with their
        /// stack traces. They are not counted as failures and do not change the RESULT totals.
        /// </summary>
        private void OnLog(string condition, string stackTrace, LogType type)
        {
            if (type == LogType.Exception || type == LogType.Error)
                _report.Add($"[{type}] {condition}\n{stackTrace}");
        }

        /// <summary>
        /// Main sequence: wait for the start menu and the item database, enter a world by joining a
        /// server or by creating a local one, run the scenes, then write the totals and quit the
        /// game.
        /// </summary>
        private IEnumerator Run()
        {
            // wait for the game to finish starting
            float timeout = Time.realtimeSinceStartup + 600f;
            // Polls once per frame for up to 600 real seconds. After the timeout it goes on even
            // if the menu never appeared, and EnterWorld or EnterServer then reports the missing
            // FejdStartup.
            while ((FejdStartup.instance == null || ObjectDB.instance == null) && Time.realtimeSinceStartup < timeout)
                yield return null;
            // WaitForSecondsRealtime ignores Time.timeScale, so this pause and the many others
            // like it last the same wall-clock time whatever the game's time scale is.
            yield return new WaitForSecondsRealtime(4f);

            string join = Environment.GetEnvironmentVariable("MLEASH_SELFTEST_JOIN");
            // A join address takes precedence over the WORLD flag. With neither set, no scene runs
            // and the report holds only copied log errors and a RESULT of pass 0 fail 0.
            if (!string.IsNullOrEmpty(join))
            {
                // client against a dedicated server: join, enter the world, then run the tests
                yield return Safe(EnterServer(join));
                // Scenes need a local player. If joining failed, they are skipped and only the
                // joining step's notes appear in the report.
                if (Player.m_localPlayer != null) yield return Safe(WorldTest());
            }
            else if (Flag("WORLD"))
            {
                yield return Safe(EnterWorld());
                if (Player.m_localPlayer != null) yield return Safe(WorldTest());
            }

            // The totals include failures counted by Safe for crashed steps, not only those from
            // Check.
            _report.Add($"RESULT pass {_pass} fail {_fail}");
            Flush();
            // Unsubscribing before the final pause stops errors raised during shutdown from being
            // added to a list that is no longer written.
            Application.logMessageReceived -= OnLog;
            // A short real-time pause before Application.Quit. The report was already written by
            // the Flush just above.
            yield return new WaitForSecondsRealtime(0.5f);
            Application.Quit();
        }

        /// <summary>
        /// Rewrites the whole report on each call. The cost grows with the report's length, but a
        /// crash never loses a finished check.
        /// </summary>
        private void Flush() => File.WriteAllLines(Path.Combine(_out, "report.txt"), _report);

        private void Check(bool ok, string what)
        {
            if (ok) _pass++; else if (_soft) _softFail++; else _fail++;
            _report.Add((ok ? "PASS " : _soft ? "SOFT " : "FAIL ") + what);
            Flush();
        }

        private void Note(string s) => _report.Add("  " + s);

        /// <summary>Runs a step; an exception counts as a failure and ends only that step. A nested
        /// step that it yields, such as Stage or WaitFor, is run the same way.</summary>
        private IEnumerator Safe(IEnumerator inner)
        {
            // Steps the inner coroutine by hand so its exceptions can be caught. C# forbids yield
            // return inside a try block that has a catch clause, so the current value is taken
            // inside the try and yielded after it.
            while (true)
            {
                object current;
                try
                {
                    // When the inner coroutine finishes normally, this wrapper ends too and the
                    // caller resumes.
                    if (!inner.MoveNext()) yield break;
                    current = inner.Current;
                }
                catch (Exception e)
                {
                    // The exception's full text, including its stack trace, goes into the report.
                    // The wrapper then ends and the caller carries on with its next step.
                    _report.Add("step failed: " + e);
                    _fail++;
                    yield break;
                }
                // A yielded IEnumerator is a nested step, such as Stage, WaitFor, WalkWatch or
                // MainShot, and gets its own Safe wrapper. An exception there ends only that
                // nested step, and the scene goes on after it. Other values, such as null or
                // WaitForSecondsRealtime, pass straight to Unity's coroutine scheduler.
                yield return current is IEnumerator nested ? Safe(nested) : current;
            }
        }

        // -------------------------------------------------------------- entering the game

        private IEnumerator EnterWorld()
        {
            // Creates and saves a profile and a world, marks that world as the one being started,
            // puts ZNet into server mode for it and switches to the main scene, then waits for the
            // player to appear.
            var fejd = FejdStartup.instance;
            if (fejd == null) { _report.Add("world: no FejdStartup"); yield break; }
            // The profile is saved under this file name before Game.SetProfile selects it by the
            // same name, so the selection finds a file on disk.
            var profile = new PlayerProfile("mleashtester", FileHelpers.FileSource.Legacy);
            profile.SetName("Tamer");
            profile.m_firstSpawn = false;
            profile.Save();
            Game.SetProfile("mleashtester", FileHelpers.FileSource.Legacy);
            var world = new World("MonsterLeashTest", "HQ7GnTiegh") { m_fileSource = FileHelpers.FileSource.Legacy };
            // The world's metadata is saved with the current time before ZNet is pointed at the
            // world.
            world.SaveWorldFWLData(DateTime.Now);
            fejd.m_world = world;
            fejd.m_startingWorld = true;
            // ZNet is set up as the server of this world before the scene transition, so the main
            // scene starts as a local host.
            ZNet.SetServer(true, false, false, world.m_name, "", world);
            ZNet.ResetServerHost();
            fejd.TransitionToMainScene();
            _report.Add("world: loading " + world.m_name + " seed " + world.m_seedName);
            float timeout = Time.realtimeSinceStartup + 300f;
            // Waits up to 300 real seconds until the local player exists, the network scene exists
            // and the spawn teleport has finished.
            while ((Player.m_localPlayer == null || ZNetScene.instance == null || Player.m_localPlayer.IsTeleporting()) && Time.realtimeSinceStartup < timeout)
                yield return null;
            if (Player.m_localPlayer == null) { _report.Add("world: player never spawned"); yield break; }
            // Extra settling time after the spawn, before the first scene runs.
            yield return new WaitForSecondsRealtime(6f);
            _report.Add("world: spawned at " + Player.m_localPlayer.transform.position);
        }

        /// <summary>
        /// Joins a dedicated server by address with a profile of its own, then waits until a player
        /// has stayed alive and in place for a while.
        /// </summary>
        private IEnumerator EnterServer(string address)
        {
            var fejd = FejdStartup.instance;
            if (fejd == null) { _report.Add("join: no FejdStartup"); yield break; }
            // A different profile name than the local world uses, so the two runs do not share a
            // character file.
            var profile = new PlayerProfile("mleashmp", FileHelpers.FileSource.Legacy);
            profile.SetName("Guest");
            profile.m_firstSpawn = false;
            profile.Save();
            Game.SetProfile("mleashmp", FileHelpers.FileSource.Legacy);
            // The address text is passed to ServerJoinDataDedicated as given. A failed connection
            // shows only as the spawn timeout below.
            fejd.SetServerToJoin(new ServerJoinData(new ServerJoinDataDedicated(address)));
            fejd.JoinServer();
            _report.Add("join: connecting to " + address);
            float timeout = Time.realtimeSinceStartup + 240f;
            while ((Player.m_localPlayer == null || ZNetScene.instance == null || Player.m_localPlayer.IsTeleporting()) && Time.realtimeSinceStartup < timeout)
                yield return null;
            if (Player.m_localPlayer == null) { _report.Add("join: player never spawned"); yield break; }
            // God and ghost mode are set as soon as a player exists, and again on every frame of
            // the settle loop, because Player.m_localPlayer may point to a different object later,
            // as the stable check below allows.
            Player.m_localPlayer.SetGodMode(true);
            Player.m_localPlayer.SetGhostMode(true);
            // wait until the same living player has stood for 8 s
            float settle = Time.realtimeSinceStartup + 90f;
            // stable is the player object being timed, and since is when that object was first
            // seen alive and not teleporting. A death, a teleport or a missing player clears it,
            // and a new object restarts the clock. The loop gives up after 90 s whatever the
            // state.
            Player stable = null;
            float since = 0f;
            while (Time.realtimeSinceStartup < settle)
            {
                var p = Player.m_localPlayer;
                if (p != null && !p.IsDead() && !p.IsTeleporting())
                {
                    p.SetGodMode(true);
                    p.SetGhostMode(true);
                    if (p != stable) { stable = p; since = Time.realtimeSinceStartup; }
                    else if (Time.realtimeSinceStartup - since > 8f) break;
                }
                else stable = null;
                yield return null;
            }
            // Logs where the player ended up, whether this game is the server, how many peers it
            // sees and whether the player is alive. None of these are checks.
            _report.Add(string.Format("join: spawned at {0}, server {1}, peers {2}, alive {3}",
                Player.m_localPlayer?.transform.position, ZNet.instance.IsServer(), ZNet.instance.GetPeers().Count,
                Player.m_localPlayer != null && !Player.m_localPlayer.IsDead()));
        }

        /// <summary>
        /// Runs the chosen scenes in this fixed order, each in its own Safe wrapper, so one crash
        /// does not stop the rest. Later scenes start from what earlier ones left behind, such as
        /// Cfg values they changed and the _home spot.
        /// </summary>
        private IEnumerator WorldTest()
        {
            if (Flag("RESEARCH")) yield return Safe(Research());
            if (Flag("RULES")) yield return Safe(RulesScene());
            if (Flag("LEAD")) yield return Safe(LeadScene());
            if (Flag("FREE")) yield return Safe(FreeScene());
            if (Flag("BOSS")) yield return Safe(BossScene());
            if (Flag("FIGHT")) yield return Safe(FightScene());
            if (Flag("CRAFT")) yield return Safe(CraftScene());
            if (Flag("GROW")) yield return Safe(GrowScene());
            if (Flag("REMOTE")) yield return Safe(RemoteScene());
            if (Flag("MP")) yield return Safe(MpScene());
            if (Flag("BEARWALK")) yield return Safe(BearWalkScene());
            if (Flag("LOOK")) yield return Safe(LookScene());
        }

        // -------------------------------------------------------------- stage and camera

        private static void Stand(Player p, Vector3 at)
        {
            // Snaps the point to 0.1 m above the ground and moves both the transform and the
            // rigidbody, with velocity zeroed, so physics does not carry the player on from the
            // old place.
            at.y = ZoneSystem.instance.GetGroundHeight(at) + 0.1f;
            p.transform.position = at;
            p.m_body.position = at;
            p.m_body.linearVelocity = Vector3.zero;
        }

        /// <summary>Removes trees, rocks, pickables and untamed creatures around a place.</summary>
        private void ClearArea(Vector3 c, float r)
        {
            int cleared = 0;
            // Scans every ZNetView in the scene. The XZ distance makes the area a vertical
            // cylinder of radius r, so height differences do not matter.
            foreach (var view in UnityEngine.Object.FindObjectsByType<ZNetView>(FindObjectsSortMode.None))
            {
                // Players are never removed, and invalid views are skipped before any of their
                // components are read.
                if (view == null || !view.IsValid() || view.GetComponent<Player>() != null || Utils.DistanceXZ(view.transform.position, c) > r) continue;
                // Trees, logs, destructibles, mine rocks and pickables are removed, and so are
                // characters that are not tamed. Tamed characters stay. Stage runs this before the
                // scene spawns anything.
                if (view.GetComponent<TreeBase>() || view.GetComponent<TreeLog>() || view.GetComponent<Destructible>() ||
                    view.GetComponent<MineRock>() || view.GetComponent<MineRock5>() || view.GetComponent<Pickable>() ||
                    (view.GetComponent<Character>() && !view.GetComponent<Character>().IsTamed()))
                {
                    view.Destroy();
                    cleared++;
                }
            }
            _report.Add("scene: cleared " + cleared + " objects");
        }

        /// <summary>A dry, flat meadow spot on rings around a place.</summary>
        private Vector3 FlatSpot(Vector3 from)
        {
            // Searches outward on rings from 40 m to 296 m in 8 m steps, with 24 points per ring,
            // one every 15°. That is 33 rings and at most 792 candidates. The first match wins, so
            // nearer spots are preferred.
            float water = ZoneSystem.instance.m_waterLevel;
            for (float radius = 40f; radius < 300f; radius += 8f)
                for (int i = 0; i < 24; i++)
                {
                    float angle = i * Mathf.PI * 2f / 24f;
                    var c = new Vector3(from.x + Mathf.Cos(angle) * radius, 0f, from.z + Mathf.Sin(angle) * radius);
                    // Only Meadows points count, and the biome is read from the world generator.
                    if (WorldGenerator.instance.GetBiome(c) != Heightmap.Biome.Meadows) continue;
                    float h = ZoneSystem.instance.GetGroundHeight(c);
                    // The centre must lie more than 2 m above the water level.
                    bool ok = h > water + 2f;
                    // Then 36 samples: 12 directions, every 30°, at 6, 12 and 18 m. Each sample
                    // must be over 1.5 m above the water and within 1.6 m of the centre's height.
                    // The first bad sample clears ok and stops the outer loop, though the inner
                    // foreach still finishes its three distances.
                    for (int j = 0; j < 12 && ok; j++)
                    {
                        float around = j * Mathf.PI / 6f;
                        foreach (float d in new[] { 6f, 12f, 18f })
                        {
                            float g = ZoneSystem.instance.GetGroundHeight(c + new Vector3(Mathf.Cos(around), 0f, Mathf.Sin(around)) * d);
                            ok &= g > water + 1.5f && Mathf.Abs(g - h) < 1.6f;
                        }
                    }
                    // The returned point has the centre's ground height as its y.
                    if (ok) return new Vector3(c.x, h, c.z);
                }
            _report.Add("scene: no flat spot found");
            // With no match anywhere, falls back to 40 m east of the start, keeping the start's
            // height, and the report notes the failure.
            return from + new Vector3(40f, 0f, 0f);
        }

        /// <summary>
        /// A lighter test than FlatSpot that uses only the generator's terrain height. The centre
        /// must be at least 1.5 m above the water, and eight points 12 m away, every 45°, must each
        /// be at least 1 m above the water and within 2 m of the centre's height. The biome is not
        /// checked.
        /// </summary>
        private static bool DryFlat(Vector3 c)
        {
            float water = ZoneSystem.instance.m_waterLevel;
            float h = WorldGenerator.instance.GetHeight(c.x, c.z);
            if (h < water + 1.5f) return false;
            for (int i = 0; i < 8; i++)
            {
                // Rotates +z by i × 45° about the vertical axis, so i = 2 gives the point 12 m
                // east of c.
                var e = c + Quaternion.Euler(0f, i * 45f, 0f) * Vector3.forward * 12f;
                float g = WorldGenerator.instance.GetHeight(e.x, e.z);
                if (g < water + 1f || Mathf.Abs(g - h) > 2f) return false;
            }
            return true;
        }

        /// <summary>Moves the player to a cleared stage of its own for each scene, at noon in clear weather.</summary>
        private IEnumerator Stage(int slot)
        {
            // Resets the world for each scene: a debug time of day and clear weather, very low
            // clutter, removal of earlier spawns, a teleport to the slot's place, a wait for the
            // zone to load, and then clearing the area.
            var p = Player.m_localPlayer;
            // God mode is switched on here for every scene, and no scene switches it off. Ghost
            // mode is handled by each scene.
            p.SetGodMode(true);
            // The debug flags override the environment, so every screenshot gets the same time of
            // day and the same weather.
            EnvMan.instance.m_debugTimeOfDay = true;
            EnvMan.instance.m_debugTime = 0.38f;
            EnvMan.instance.m_debugEnv = "Clear";
            ClutterSystem.instance.m_quality = ClutterSystem.Quality.VeryLow;
            // Clutter quality drops to the lowest level and existing clutter is cleared before any
            // picture of this stage is taken.
            ClutterSystem.instance.ClearAll();
            // Objects from the previous scene are destroyed before the teleport. Entries that are
            // already gone compare equal to null and are skipped.
            foreach (var go in _spawned)
                if (go != null) ZNetScene.instance.Destroy(go);
            _spawned.Clear();
            // The first staged scene fixes _home from wherever the player stands at that moment.
            // Every later stage uses the same origin.
            if (_home == Vector3.zero) _home = FlatSpot(p.transform.position);
            // Each slot sits slot × 45 m east of home, so slot 4 is 180 m east.
            var c = _home + new Vector3(slot * 45f, 0f, 0f);
            // If that spot is not dry and flat, the same distance is tried at 45°, 90° and so on
            // around home, up to eight times. After the eighth try, at 360°, c points east again
            // and is used anyway. Slot 0 skips the test altogether.
            for (int i = 0; i < 8 && slot > 0 && !DryFlat(c); i++)
                c = _home + Quaternion.Euler(0f, 45f * (i + 1), 0f) * new Vector3(slot * 45f, 0f, 0f);
            // The height comes from the generator first, since the target zone may not be loaded
            // yet. After the wait it is replaced by ZoneSystem's ground height.
            c.y = WorldGenerator.instance.GetHeight(c.x, c.z) + 1f;
            // The player lands 7 m south of the centre and 1 m higher.
            p.TeleportTo(c + new Vector3(0f, 1f, -7f), Quaternion.identity, true);
            // After one frame, so the teleport has begun, it waits up to 40 real seconds for the
            // teleport to end and for the centre's zone to report loaded.
            float limit = Time.realtimeSinceStartup + 40f;
            yield return null;
            while (Time.realtimeSinceStartup < limit && (p.IsTeleporting() || !ZoneSystem.instance.IsZoneLoaded(c)))
                yield return null;
            yield return new WaitForSecondsRealtime(1.5f);
            c.y = ZoneSystem.instance.GetGroundHeight(c);
            _report.Add($"stage {slot} at {c} (water {ZoneSystem.instance.m_waterLevel})");
            // Puts the player exactly 7 m south of the centre on the real ground before clearing.
            // Most scenes then Stand at the centre itself.
            Stand(p, c + new Vector3(0f, 0f, -7f));
            yield return new WaitForSecondsRealtime(2.5f);
            // Clears a 40 m radius only after the further 2.5 s wait, so the objects of the
            // freshly loaded zone exist and can be removed.
            ClearArea(c, 40f);
            yield return new WaitForSecondsRealtime(0.5f);
            // Written only once the stage is ready. Every scene reads it right after yield return
            // Stage.
            _stage = c;
        }

        /// <summary>
        /// Camera pose dist metres from the target along bearing (0 is +z, 90 is +x) and height
        /// metres up, looking back at the target. For example, bearing 180, dist 13 and height 2.2
        /// put the camera 13 m south of the target and 2.2 m above it.
        /// </summary>
        private static Pose Look(Vector3 target, float bearing, float dist, float height)
        {
            var from = target + Quaternion.Euler(0f, bearing, 0f) * Vector3.forward * dist + Vector3.up * height;
            return new Pose(from, Quaternion.LookRotation(target - from));
        }

        /// <summary>A screenshot from a free camera position, without the HUD.</summary>
        private IEnumerator MainShot(string name, Pose pose)
        {
            // Takes the camera away from the game, aims it, captures, then gives it back.
            // GameCamera is disabled so it cannot move the camera again before the capture, and
            // the HUD is hidden.
            var main = Utils.GetMainCamera();
            var gc = GameCamera.instance;
            if (main == null) { _report.Add("mainshot: no camera"); yield break; }
            if (gc != null) gc.enabled = false;
            if (Hud.instance != null) Hud.instance.m_userHidden = true;
            main.transform.SetPositionAndRotation(pose.position, pose.rotation);
            float fov = main.fieldOfView;
            // Every picture uses a fixed 50° field of view. The old value is restored after the
            // capture.
            main.fieldOfView = 50f;
            yield return null;
            yield return null;
            // Two frames let the new pose and the hidden HUD render. Then comes the end of the
            // frame, where Unity takes screen captures.
            yield return new WaitForEndOfFrame();
            ScreenCapture.CaptureScreenshot(Path.Combine(_out, name + ".png"));
            // Two more frames pass before the restore, so the capture is taken while the free
            // camera is still in place.
            yield return null;
            yield return null;
            main.fieldOfView = fov;
            if (gc != null) gc.enabled = true;
            if (Hud.instance != null) Hud.instance.m_userHidden = false;
        }

        /// <summary>
        /// Captures the screen as it is, with the HUD and the game's own camera. Used for pictures
        /// of hover text and the crafting panel.
        /// </summary>
        private IEnumerator Shot(string name)
        {
            yield return new WaitForEndOfFrame();
            ScreenCapture.CaptureScreenshot(Path.Combine(_out, name + ".png"));
            yield return null;
            yield return null;
        }

        /// <summary>
        /// Puts multi-line game text on one report line by turning each newline into a vertical
        /// bar, and writes null as the word null.
        /// </summary>
        private static string Flat(string s) => s != null ? s.Replace('\n', '|') : "null";

        /// <summary>
        /// Turns the player toward a point over five rounds of two frames each. The first round
        /// aims from the eye, and later rounds aim from the camera's position once it has followed,
        /// so the crosshair ray ends on the target.
        /// </summary>
        private static IEnumerator AimAt(Player p, Vector3 target)
        {
            for (int i = 0; i < 5; i++)
            {
                var cam = GameCamera.instance != null ? GameCamera.instance.transform : null;
                var from = cam != null && i > 0 ? cam.position : p.m_eye.position;
                var dir = (target - from).normalized;
                p.SetLookDir(dir, 0f);
                // Pitch in degrees from the vertical part of the direction, positive when the
                // target is below. A direction with y = -0.5 gives asin(0.5) = 30°.
                p.m_lookPitch = Mathf.Asin(-dir.y) * Mathf.Rad2Deg;
                p.UpdateEyeRotation();
                yield return null;
                yield return null;
            }
        }

        // -------------------------------------------------------------- moving the player

        private IEnumerator WalkWatch(Vector3 dir, float seconds, bool run, Leash l, Action<float> worst)
        {
            // Walks the player in a level direction for the given game seconds and passes each
            // frame's XZ distance between the leashed creature and the player to worst. The first
            // 1.5 s are skipped while the creature catches up.
            var p = Player.m_localPlayer;
            // The direction is flattened and normalized, so a vector with a vertical part still
            // gives a level walk.
            dir.y = 0f;
            dir.Normalize();
            p.SetLookDir(dir, 0f);
            p.UpdateEyeRotation();
            // Uses game time, unlike the real-time waits elsewhere.
            float end = Time.time + seconds;
            while (Time.time < end)
            {
                Drive(p, dir, run);
                // end - seconds is the start time, so sampling begins 1.5 s in. For an 8 s walk,
                // samples run from 1.5 s to 8 s.
                if (Time.time > end - seconds + 1.5f)
                    worst(Utils.DistanceXZ(l.transform.position, p.transform.position));
                yield return null;
            }
            // Hands control back once the time is up.
            StopDriving(p);
        }

        private static void Drive(Player p, Vector3 dir, bool run)
        {
            // PlayerController is disabled first so it cannot replace these controls with real
            // input each frame. StopDriving enables it again.
            var controller = p.GetComponent<PlayerController>();
            if (controller != null && controller.enabled) controller.enabled = false;
            dir.y = 0f;
            p.SetLookDir(dir.normalized, 0f);
            p.UpdateEyeRotation();
            // Movement is forward along the look direction just set. The only flag here that can
            // be true is the run value passed in. Everything else stays off.
            p.SetControls(Vector3.forward, false, false, false, false, false, false, false, false, run, false, false);
        }

        private static void StopDriving(Player p)
        {
            // Zero movement and every flag off, so the player stops before manual control returns.
            p.SetControls(Vector3.zero, false, false, false, false, false, false, false, false, false, false, false);
            var controller = p.GetComponent<PlayerController>();
            if (controller != null) controller.enabled = true;
        }

        private IEnumerator StepTo(Player p, Vector3 to)
        {
            var from = p.transform.position;
            // Moves the player in hops of at most 3 m, 0.6 real seconds apart, through Stand. For
            // example, 14 m gives ceil(14 / 3) = 5 hops of 2.8 m that take 3 s. A zero distance
            // still makes one hop.
            int steps = Mathf.Max(1, Mathf.CeilToInt(Utils.DistanceXZ(from, to) / 3f));
            for (int i = 1; i <= steps; i++)
            {
                Stand(p, Vector3.Lerp(from, to, (float)i / steps));
                yield return new WaitForSecondsRealtime(0.6f);
            }
        }

        private IEnumerator WaitFor(Func<bool> cond, float seconds)
        {
            // Polls the condition every frame until it holds or the real-time limit passes. It
            // does not say which happened, so callers test the condition again afterwards.
            float limit = Time.realtimeSinceStartup + seconds;
            while (!cond() && Time.realtimeSinceStartup < limit)
                yield return null;
        }

        // -------------------------------------------------------------- world scenes

        /// <summary>Field questions, answered where they are asked: prefab names, where
        /// each creature lives, what kinds of material exist. Writes tables to the
        /// scratch folder; no marks, no screenshots.</summary>
        private IEnumerator Research()
        {
            // creatures and the biomes they spawn in
            var biomes = new Dictionary<string, HashSet<string>>();
            // Collects where each creature prefab spawns from three sources: world spawn lists by
            // biome, single creature spawners, and spawn areas. The latter two are named after
            // their root object. FindObjectsOfTypeAll also returns inactive objects and assets,
            // not only those in the scene.
            foreach (var list in Resources.FindObjectsOfTypeAll<SpawnSystemList>())
                foreach (var spawn in list.m_spawners)
                    if (spawn != null && spawn.m_prefab != null && spawn.m_enabled)
                        Add(spawn.m_prefab.name, spawn.m_biome.ToString());
            foreach (var sp in Resources.FindObjectsOfTypeAll<CreatureSpawner>())
                if (sp != null && sp.m_creaturePrefab != null)
                    Add(sp.m_creaturePrefab.name, "spawner:" + sp.transform.root.name);
            foreach (var area in Resources.FindObjectsOfTypeAll<SpawnArea>())
                foreach (var sp in area.m_prefabs)
                    if (sp?.m_prefab != null)
                        Add(sp.m_prefab.name, "area:" + area.transform.root.name);
            // Local helper that fills the set for a prefab. A biome added twice appears once,
            // because the set drops duplicates.
            void Add(string prefab, string biome)
            {
                if (!biomes.TryGetValue(prefab, out var set)) biomes[prefab] = set = new HashSet<string>();
                set.Add(biome);
            }

            // One tab-separated row per character prefab, sorted by name, with players left out. A
            // creature that no spawn source names gets an empty biomes column.
            var sb = new StringBuilder("prefab\tname\tname_en\thealth\tboss\tfaction\tchar\tai\ttameable\tflying\tradius\theight\tmass\ttimed\tdespawnDay\tevent\tbiomes\n");
            foreach (var go in ZNetScene.instance.m_prefabs
                .Where(x => x != null && x.GetComponent<Character>() != null && x.GetComponent<Player>() == null)
                .OrderBy(x => x.name))
            {
                var c = go.GetComponent<Character>();
                var ai = go.GetComponent<BaseAI>();
                var mai = ai as MonsterAI;
                var col = go.GetComponent<CapsuleCollider>();
                var rb = go.GetComponent<Rigidbody>();
                string biome = biomes.TryGetValue(go.name, out var bs) ? string.Join(",", bs.OrderBy(x => x)) : "";
                // A missing collider, rigidbody or MonsterAI leaves its columns empty through the
                // ?. operators.
                sb.Append(string.Format("{0}\t{1}\t{2}\t{3}\t{4}\t{5}\t{6}\t{7}\t{8}\t{9}\t{10:0.00}\t{11:0.00}\t{12}\t{13}\t{14}\t{15}\t{16}\n",
                    go.name, c.m_name, Localization.instance.Localize(c.m_name), c.m_health, c.m_boss, c.m_faction,
                    c.GetType().Name, ai != null ? ai.GetType().Name : "-",
                    go.GetComponent<Tameable>() != null, c.m_flying, col?.radius, col?.height, rb?.mass,
                    go.GetComponent<CharacterTimedDestruction>() != null, mai?.m_despawnInDay, mai?.m_eventCreature, biome));
            }
            File.WriteAllText(Path.Combine(_out, "creatures.tsv"), sb.ToString());

            // raw materials and trophies
            sb = new StringBuilder("prefab\tname_en\ttype\tmaxQuality\tweight\n");
            foreach (var go in ObjectDB.instance.m_items.Where(x => x != null && x.GetComponent<ItemDrop>() != null).OrderBy(x => x.name))
            {
                var sh = go.GetComponent<ItemDrop>().m_itemData.m_shared;
                // Only items of type Material or Trophy are listed.
                if (sh.m_itemType != ItemDrop.ItemData.ItemType.Material && sh.m_itemType != ItemDrop.ItemData.ItemType.Trophy) continue;
                sb.Append(string.Format("{0}\t{1}\t{2}\t{3}\t{4}\n", go.name, Localization.instance.Localize(sh.m_name), sh.m_itemType, sh.m_maxQuality, sh.m_weight));
            }
            File.WriteAllText(Path.Combine(_out, "materials.tsv"), sb.ToString());

            // stations and how much upgrades them
            sb = new StringBuilder("prefab\tname_en\tupgrades\n");
            foreach (var go in ZNetScene.instance.m_prefabs
                .Where(x => x != null && x.GetComponent<CraftingStation>() != null).OrderBy(x => x.name))
            {
                var cs = go.GetComponent<CraftingStation>();
                // Counts the prefabs whose StationExtension points at this station. The whole
                // prefab list is scanned once per station.
                int upgrades = ZNetScene.instance.m_prefabs.Count(x => x != null && x.GetComponent<StationExtension>() != null && x.GetComponent<StationExtension>().m_craftingStation == cs);
                sb.Append($"{go.name}\t{Localization.instance.Localize(cs.m_name)}\t{upgrades}\n");
            }
            File.WriteAllText(Path.Combine(_out, "stations.tsv"), sb.ToString());
            sb = new StringBuilder("station\tmaxMinLevel\n");
            // For each station that has recipes, the largest minimum station level plus the item's
            // maximum quality minus one. For example, a minimum level of 2 and a maximum quality
            // of 4 give 5.
            foreach (var grp in ObjectDB.instance.m_recipes.Where(r => r != null && r.m_craftingStation != null)
                .GroupBy(r => r.m_craftingStation.name))
                sb.Append($"{grp.Key}\t{grp.Max(r => r.m_minStationLevel + (r.m_item != null ? r.m_item.m_itemData.m_shared.m_maxQuality - 1 : 0))}\n");
            File.WriteAllText(Path.Combine(_out, "stationlevels.tsv"), sb.ToString());

            _report.Add("research: tables written");
            Flush();
            // Ends without waiting a frame, so all of the work happens on the coroutine's first
            // step.
            yield break;
        }

        /// <summary>The rules as the game holds them: the item and its ranks, one recipe per
        /// station, each rank's station, level and materials, the looks to Animal Leash, the
        /// tooltip, a rank for every creature, where each material comes from, and a few ranks
        /// by name.</summary>
        private IEnumerator RulesScene()
        {
            // Reads the registered item, its recipes and the rank tables back from the game's
            // databases and compares them with RankRecipes and RankTable, noting each rank's
            // station, level and materials.
            var pf = ObjectDB.instance.GetItemPrefab("ML_MonsterLeash");
            Check(pf != null, "the monster leash item exists");
            // Without the item none of the other rules can be checked, so the scene ends here.
            if (pf == null) yield break;
            Check(pf.GetComponent<ItemDrop>().m_itemData.m_shared.m_maxQuality == 17, "it has 17 ranks (item quality)");
            // Recipes are matched when their item's GameObject is this prefab.
            var recipes = ObjectDB.instance.m_recipes.Where(r => r != null && r.m_item != null && r.m_item.gameObject == pf).ToArray();
            Check(recipes.Length == 3, "one recipe per station (workbench, forge, black forge): " + string.Join(", ", recipes.Select(r => r.m_craftingStation?.name)));
            var first = recipes.FirstOrDefault(r => r.m_craftingStation != null && r.m_craftingStation.name == "piece_workbench");
            Check(first != null && first.m_minStationLevel == 2, "rank 1 is made at the workbench, level 2");

            bool stations = true, materials = true;
            // Only the workbench recipe is walked. Its GetRequiredStation and
            // GetRequiredStationLevel are asked for every quality from 1 to 17, and each answer
            // must match RecipeText.Station for that rank's configured station entry.
            for (int rank = 1; rank <= 17 && first != null; rank++)
            {
                var want = AnimalLeash.Core.RecipeText.Station(RankRecipes.Station[rank - 1]);
                var station = first.GetRequiredStation(rank);
                int level = first.GetRequiredStationLevel(rank);
                stations &= station != null && station.name == want.Key && level == want.Value;
                var cost = AnimalLeash.Core.RecipeText.Parse(RankRecipes.Cost[rank - 1]);
                // Materials with a nonzero amount at this quality, keyed by prefab name.
                // ToDictionary throws if two resources share a name, and Safe then records a
                // failed step.
                var have = first.m_resources.Where(q => q.GetAmount(rank) > 0).ToDictionary(q => q.m_resItem.name, q => q.GetAmount(rank));
                // The counts must be equal and every configured amount must match exactly, so an
                // extra or a missing material fails the rank.
                materials &= cost.Count == have.Count && cost.All(kv => have.TryGetValue(kv.Key, out int n) && n == kv.Value);
                Note(string.Format("rank {0}: {1}:{2}  {3}", rank, station?.name, level, string.Join(", ", have.Select(kv => kv.Key + " " + kv.Value))));
            }
            Check(stations, "each rank asks for its own station and level");
            Check(materials, "each rank asks for its own materials only");

            // Item.Make builds a leash item of the given quality. The AnimalLeash code's
            // Items.KindOf must accept it as one of its leashes and report the look expected for
            // that rank.
            var rank4 = Item.Make(4);
            var kind4 = default(AnimalLeash.Gameplay.LeashKind);
            var kind17 = default(AnimalLeash.Gameplay.LeashKind);
            Check(AnimalLeash.Gameplay.Items.KindOf(rank4, ref kind4) && kind4 == AnimalLeash.Gameplay.LeashKind.Bronze,
                "to Animal Leash it is a leash; rank 4 looks like a bronze chain: " + kind4);
            Check(AnimalLeash.Gameplay.Items.KindOf(Item.Make(17), ref kind17) && kind17 == AnimalLeash.Gameplay.LeashKind.GleipnirLook,
                "Gleipnir looks like black metal");
            // The tooltip at quality 4 must name the bear, either through the localized enemy name
            // or as English or German text, and must not contain the AnimalLeash text built from
            // al_tt_use with 3.
            string tip = ItemDrop.ItemData.GetTooltip(rank4, 4, false, 0f, -1, false);
            Note("tooltip rank 4: " + Flat(tip));
            Check(tip.Contains(Lang.L("$enemy_bjorn")) || tip.Contains("Bear") || tip.Contains("Bär"), "the tooltip of rank 4 names the bear");
            Check(!tip.Contains(Lang.T("al_tt_use", 3)), "Animal Leash's tame-only tooltip is not on it");

            int all = 0, guessed = 0;
            // Ranks.For is called for every character prefab. Prefabs that are missing from
            // RankTable.Vanilla and are not marked Never are counted and noted as guessed.
            foreach (var go in ZNetScene.instance.m_prefabs.Where(x => x != null && x.GetComponent<Character>() != null && x.GetComponent<Player>() == null))
            {
                var need = Ranks.For(go.GetComponent<Character>());
                all++;
                if (!RankTable.Vanilla.ContainsKey(go.name) && !need.Never)
                {
                    guessed++;
                    Note(string.Format("guessed {0}: rank {1}{2} (health {3})", go.name, need.Rank, need.Boss ? " boss" : "", go.GetComponent<Character>().m_health));
                }
            }
            // The pass condition is only that more than 150 character prefabs went through
            // Ranks.For. The guessed count is informational.
            Check(all > 150, "every creature prefab gets a rank: " + all + ", guessed for other mods' " + guessed);

            // every material that is not mined or bought is dropped by a creature the rank can hold
            var notDropped = new[] { "Bronze", "Iron", "Silver", "BlackMetal", "FlametalNew", "Gold", "NornThread", "JuteRed" };
            // For each rank, and each cost item not in notDropped, some creature in
            // RankTable.Vanilla with a rank no higher than that rank must list the item in its
            // CharacterDrop. There is one check per pair, naming up to four droppers.
            for (int rank = 1; rank <= 17; rank++)
                foreach (var kv in AnimalLeash.Core.RecipeText.Parse(RankRecipes.Cost[rank - 1]))
                {
                    if (notDropped.Contains(kv.Key)) continue;
                    var droppers = RankTable.Vanilla.Where(e => e.Value.Rank <= rank)
                        .Select(e => ZNetScene.instance.GetPrefab(e.Key))
                        .Where(g => g != null && g.GetComponent<CharacterDrop>() != null &&
                                    g.GetComponent<CharacterDrop>().m_drops.Any(d => d.m_prefab != null && d.m_prefab.name == kv.Key))
                        .Select(g => g.name).ToList();
                    Check(droppers.Count > 0, string.Format("rank {0}: {1} is dropped by {2}", rank, kv.Key,
                        droppers.Count > 0 ? string.Join(", ", droppers.Take(4)) : "no creature it holds"));
                }

            // Fixed expectations for known prefabs. The rank and the boss flag must both match.
            CheckNeed("Troll", 4, false);
            CheckNeed("Bjorn", 4, false);
            CheckNeed("Unbjorn", 10, false);
            CheckNeed("Eikthyr", 2, true);
            CheckNeed("Dragon", 9, true);
            CheckNeed("Fader", 15, true);
            CheckNeed("FrozenKing", 17, true);
            CheckNeed("JotunWarrior", 16, false);
            // Prefabs that must never take the leash. A missing one is only noted.
            CheckNever("Serpent");
            CheckNever("Wolf_spiritcaller");
            CheckNever("Skeleton_Friendly");
            CheckNever("staff_greenroots_tentaroot");
            // Checked only when that prefab is loaded.
            if (ZNetScene.instance.GetPrefab("Dragon_Fire_Wild") != null)
            {
                var dragon = Ranks.For(ZNetScene.instance.GetPrefab("Dragon_Fire_Wild").GetComponent<Character>());
                Check(dragon.Boss && dragon.Rank >= 6, $"a wild dragon of Elemental Dragons is a boss of its biome: rank {dragon.Rank} boss {dragon.Boss}");
            }
        }

        /// <summary>Checks the rank a creature prefab needs on the monster leash.</summary>
        private void CheckNeed(string prefab, int rank, bool boss)
        {
            // A missing prefab counts as a failure here, unlike in CheckNever.
            var go = ZNetScene.instance.GetPrefab(prefab);
            if (go == null) { Check(false, "no prefab " + prefab); return; }
            var need = Ranks.For(go.GetComponent<Character>());
            Check(need.Rank == rank && need.Boss == boss, $"{prefab} needs rank {rank}{(boss ? " (boss)" : "")}: {need.Rank}{(need.Boss ? " (boss)" : "")}");
        }

        private void CheckNever(string prefab)
        {
            var go = ZNetScene.instance.GetPrefab(prefab);
            // A missing prefab is noted, not failed, so optional creatures do not break the run.
            if (go == null) { Note("no prefab " + prefab); return; }
            Check(Ranks.For(go.GetComponent<Character>()).Never, $"{prefab} never takes the monster leash");
        }

        /// <summary>A troll: a leash below its rank does not go on; its own rank does, it stays
        /// wild but calm, walks along no farther than the lead, pulls until subdued, and taken
        /// off it gives the leash back and is the player's enemy again.</summary>
        private IEnumerator LeadScene()
        {
            yield return Stage(1);
            var at = _stage;
            var p = Player.m_localPlayer;
            Stand(p, at);
            // The struggle is shortened to 24 s with 4 pulls, so the whole struggle fits in the
            // scene's waits.
            Cfg.StruggleSeconds.Value = 24f;
            Cfg.Struggles.Value = 4;
            int pulls = 0;
            // ForcePull counts every pull and answers false, so the troll cannot break free and
            // the count can be compared with the 4 pulls set above.
            ForcePull = (wb, fr) => { pulls++; return false; };

            var troll = SpawnWild("Troll", at + new Vector3(0f, 0f, 4f), 180f);
            yield return new WaitForSecondsRealtime(1.5f);
            // The leash tried first is below the troll's rank. had counts leashes of every rank in
            // the pack, so any spent leash would show in the comparison.
            GiveMonsterLeash(3);
            int had = MonsterLeashes();
            UseOn(troll, 3);
            yield return new WaitForSecondsRealtime(1f);
            var l = Leash.Of(troll.gameObject);
            // Passes whether the troll has no leash component or one that is still Free.
            Check(l == null || l.State == AnimalLeash.Gameplay.LeashState.Free, "a rank 2 leash does not go on a troll: " + (l != null ? l.State.ToString() : "no leash"));
            Check(MonsterLeashes() == had, "and stays in the inventory");
            Note("hover with rank 2: " + Flat(troll.GetHoverText()));
            // The hover text must contain the ml_hover_rank text for rank 4.
            Check(Flat(troll.GetHoverText()).Contains(Lang.T("ml_hover_rank", 4)), "the hover text says it needs rank 4");

            GiveMonsterLeash(4);
            had = MonsterLeashes();
            Check(UseOn(troll, 4), "the rank 4 leash is used on the troll");
            l = Leash.Of(troll.gameObject);
            // Leash.Of is read before the wait, and the lambda captures l, so the wait watches
            // that same component.
            yield return WaitFor(() => l != null && l.State == AnimalLeash.Gameplay.LeashState.Led, 3f);
            Check(l != null && l.State == AnimalLeash.Gameplay.LeashState.Led && l.LedBy(p.GetPlayerID()), "the wild troll is on the player's leash: " + l?.State);
            if (l == null || l.State != AnimalLeash.Gameplay.LeashState.Led) yield break;
            var w = troll.GetComponent<Wild>();
            // Being led must not tame it. The wild mark and the rank are held by the Wild
            // component instead.
            Check(!troll.IsTamed(), "it is still wild in the game's eyes (must be False): " + troll.IsTamed());
            Check(w != null && w.IsWild && w.Rank == 4, "it is marked as held by a monster leash of rank 4");
            // had was counted after the rank 4 leash was added, so exactly one leash must be gone.
            Check(MonsterLeashes() == had - 1, $"the leash left the inventory: {had} → {MonsterLeashes()}");
            Check(l.Kind == AnimalLeash.Gameplay.LeashKind.Bronze, "rank 4 looks like a bronze chain on it: " + l.Kind);
            yield return new WaitForSecondsRealtime(0.6f);
            // Checked 0.6 s later, once the held creature has had time to enter Wild.Held.
            Check(Wild.Held.Contains(troll), "held calm on the leash");
            Check(!BaseAI.IsEnemy(troll, p), "the led troll is not the player's enemy (must be False): " + BaseAI.IsEnemy(troll, p));

            // A tame wolf is spawned 3 m west, facing east, to check that tamed creatures do not
            // treat the led troll as an enemy.
            var wolf = SpawnTame("Wolf", at + new Vector3(-3f, 0f, 0f), 90f, 0);
            yield return new WaitForSecondsRealtime(0.8f);
            Check(!BaseAI.IsEnemy(wolf, troll), "a tame wolf does not go for the led troll (must be False): " + BaseAI.IsEnemy(wolf, troll));
            Note("struggling hover: " + Flat(troll.GetHoverText()));
            string hover = Flat(troll.GetHoverText());
            Check(hover.Contains("Fights the leash") || hover.Contains("Wehrt sich"), "the hover text says it fights the leash");

            // worst is the largest player-to-troll distance seen while walking south for 8 s. It
            // may exceed the rope length by at most 1.5 m.
            float lead = l.RopeLength;
            float worst = 0f;
            var from = troll.transform.position;
            yield return WalkWatch(Vector3.back, 8f, false, l, x => worst = Mathf.Max(worst, x));
            float moved = Utils.DistanceXZ(troll.transform.position, from);
            // The troll must have moved more than 10 m in those 8 s.
            Check(moved > 10f, $"walking 8 s, the troll came along: {moved:0.0} m");
            Check(worst < lead + 1.5f, $"never farther than the lead: worst {worst:0.00} m (lead {lead:0.00} m)");
            // Picture aimed halfway between player and troll, 1.5 m up, from 10 m away on bearing
            // 110°, 3 m higher.
            yield return MainShot("lead_01_troll", Look(Vector3.Lerp(p.transform.position, troll.transform.position, 0.5f) + Vector3.up * 1.5f, 110f, 10f, 3f));

            // Up to 30 s for the 24 s struggle to end.
            yield return WaitFor(() => w.Subdued, 30f);
            Check(w.Subdued, "after its time it is subdued");
            Check(pulls == 4, "it pulled at the leash four times: " + pulls);
            Check(l.State == AnimalLeash.Gameplay.LeashState.Led, "still on the leash: " + l.State);
            Note("subdued hover: " + Flat(troll.GetHoverText()));
            Check(Flat(troll.GetHoverText()).Contains(Lang.T("ml_hover_subdued", 4)), "the hover text says it is subdued");
            // Pulls are counted again over 3 s to show they have stopped.
            int pullsThen = pulls;
            yield return new WaitForSecondsRealtime(3f);
            Check(pulls == pullsThen, "a subdued troll does not pull any more");

            had = MonsterLeashes(4);
            // Interacting with the led creature takes the leash off. A rank 4 leash must come
            // back, with no AL_ item in its place.
            p.Interact(troll.gameObject, false, false);
            yield return WaitFor(() => l.State == AnimalLeash.Gameplay.LeashState.Free, 3f);
            yield return new WaitForSecondsRealtime(0.5f);
            Check(l.State == AnimalLeash.Gameplay.LeashState.Free, "E takes the leash off: " + l.State);
            Check(MonsterLeashes(4) == had + 1, $"a rank 4 leash came back: {had} → {MonsterLeashes(4)}");
            int chains = p.GetInventory().GetAllItems().Count(i => i.m_dropPrefab != null && i.m_dropPrefab.name.StartsWith("AL_"));
            Check(chains == 0, "and no chain of Animal Leash in its place (must be 0): " + chains);
            // The wild mark clears up to 6 s later. After another 0.6 s the troll must have left
            // Wild.Held and be hostile to the player again.
            yield return WaitFor(() => !w.IsWild, 6f);
            Check(!w.IsWild && !w.Subdued, "free again, it is no longer marked");
            yield return new WaitForSecondsRealtime(0.6f);
            Check(!Wild.Held.Contains(troll) && BaseAI.IsEnemy(troll, p), "and the player's enemy again: " + BaseAI.IsEnemy(troll, p));
            // ForcePull is cleared before the creatures are removed, so it does not stay set after
            // this scene.
            ForcePull = null;
            Kill(troll);
            Kill(wolf);
        }

        /// <summary>A bear that breaks free at its first pull: the leash falls beside it, it turns
        /// on the player, an escape makes the next leash riskier, and Gleipnir on the weakened
        /// bear holds it until it is subdued.</summary>
        private IEnumerator FreeScene()
        {
            yield return Stage(2);
            var at = _stage;
            var p = Player.m_localPlayer;
            Stand(p, at);
            // Short settings of 12 s and 3 pulls. ForcePull answers true, so the first pull frees
            // the bear.
            Cfg.StruggleSeconds.Value = 12f;
            Cfg.Struggles.Value = 3;
            ForcePull = (wb, fr) => true;       // every pull breaks free

            var bear = SpawnWild("Bjorn", at + new Vector3(0f, 0f, 3.5f), 180f);
            yield return new WaitForSecondsRealtime(1.5f);
            GiveMonsterLeash(4);
            Check(UseOn(bear, 4), "a rank 4 leash goes on a wild bear");
            var l = Leash.Of(bear.gameObject);
            var w = bear.GetComponent<Wild>();
            yield return WaitFor(() => l != null && l.State == AnimalLeash.Gameplay.LeashState.Led, 3f);
            Check(l != null && l.State == AnimalLeash.Gameplay.LeashState.Led, "the bear is led: " + l?.State);
            if (l == null) yield break;
            // At full health, on the bear's own rank, ChanceLeft must be 0.75 within 0.01.
            double fresh = w.ChanceLeft();
            Note($"chance to break free, fresh at full health: {fresh:0.000}");
            Check(Math.Abs(fresh - 0.75) < 0.01, "on its own rank at full health: 75 %");
            // Up to 10 s for the first pull.
            yield return WaitFor(() => l.State == AnimalLeash.Gameplay.LeashState.Free, 10f);
            Check(l.State == AnimalLeash.Gameplay.LeashState.Free, "at its first pull it broke free: " + l.State);
            Check(w.Escapes == 1, "the escape is counted: " + w.Escapes);
            yield return new WaitForSecondsRealtime(0.5f);
            // The dropped leash is any leash ItemDrop within 6 m of the bear.
            var drop = UnityEngine.Object.FindObjectsByType<ItemDrop>(FindObjectsSortMode.None)
                .FirstOrDefault(d => Item.Is(d.m_itemData) && Vector3.Distance(d.transform.position, bear.transform.position) < 6f);
            Check(drop != null && drop.m_itemData.m_quality == 4, "the leash fell to the ground beside it, rank 4: " + (drop != null ? drop.m_itemData.m_quality.ToString() : "none"));
            var ai = bear.GetComponent<MonsterAI>();
            Check(ai != null && ai.m_targetCreature == p, "and it turns on the player who held it");
            yield return MainShot("free_01_bear", Look(bear.transform.position + Vector3.up * 1f, 140f, 7f, 2.5f));
            // The leash on the ground is destroyed after the picture. ClearArea does not remove
            // item drops.
            if (drop != null) ZNetScene.instance.Destroy(drop.gameObject);

            var tuning = Cfg.Tuning;
            // Odds.Escape with the arguments of a fresh catch, but with one escape on record, must
            // give a higher chance than the fresh one.
            double after = Odds.Escape(tuning, 0, false, 1.0, w.Escapes);
            Check(after > fresh, $"after an escape the same leash is riskier: {fresh:0.000} → {after:0.000}");
            // The bear's health drops to 5 % of its maximum. The odds with that health and the
            // same escape count must fall below a fifth of the fresh chance, which is under 0.15.
            bear.SetHealth(bear.GetMaxHealth() * 0.05f);
            double weak = Odds.Escape(tuning, 0, false, bear.GetHealthPercentage(), w.Escapes);
            Check(weak < fresh * 0.2, $"weakened to 5 %, far less: {weak:0.000}");

            // From here the real rolls apply again.
            ForcePull = null;
            p.SetGhostMode(true);
            yield return new WaitForSecondsRealtime(1f);
            // Rank 17 goes on the same weakened bear, which has one escape on record. ChanceLeft
            // must be under 1 %, and the bear must end subdued within 20 s while still led.
            GiveMonsterLeash(17);
            Check(UseOn(bear, 17), "Gleipnir goes on the same bear");
            yield return WaitFor(() => l.State == AnimalLeash.Gameplay.LeashState.Led, 3f);
            Note($"chance with Gleipnir at 5 % health after one escape: {w.ChanceLeft():0.0000}");
            Check(w.ChanceLeft() < 0.01, "almost nothing left to fear");
            yield return WaitFor(() => w.Subdued || l.State == AnimalLeash.Gameplay.LeashState.Free, 20f);
            Check(w.Subdued && l.State == AnimalLeash.Gameplay.LeashState.Led, "subdued after its three pulls: " + w.Subdued + " " + l.State);
            p.SetGhostMode(false);
            Kill(bear);
        }

        /// <summary>A troll and a Fuling berserker on two leashes leave each other alone; let go
        /// side by side, they fight.</summary>
        private IEnumerator FightScene()
        {
            yield return Stage(4);
            var at = _stage;
            var p = Player.m_localPlayer;
            Stand(p, at);
            // A 600 s struggle and a ForcePull of false keep both creatures led for the whole
            // scene.
            Cfg.StruggleSeconds.Value = 600f;
            ForcePull = (wb, fr) => false;
            p.SetGhostMode(true);

            var troll = SpawnWild("Troll", at + new Vector3(-2f, 0f, 3f), 180f);
            var fuling = SpawnWild("GoblinBrute", at + new Vector3(2f, 0f, 3f), 180f);
            yield return new WaitForSecondsRealtime(1.5f);
            // Two rank 10 leashes. Both must be spent for the check to pass.
            GiveMonsterLeash(10);
            GiveMonsterLeash(10);
            Check(UseOn(troll, 10) && UseOn(fuling, 10), "a troll and a Fuling berserker on two leashes");
            var lt = Leash.Of(troll.gameObject);
            var lf = Leash.Of(fuling.gameObject);
            yield return WaitFor(() => lt.State == AnimalLeash.Gameplay.LeashState.Led && lf.State == AnimalLeash.Gameplay.LeashState.Led, 3f);
            yield return new WaitForSecondsRealtime(0.6f);
            Check(lt.State == AnimalLeash.Gameplay.LeashState.Led && lf.State == AnimalLeash.Gameplay.LeashState.Led, "both led");
            // IsEnemy between the two held creatures must be false.
            Check(!BaseAI.IsEnemy(troll, fuling), "held, they leave each other alone (must be False): " + BaseAI.IsEnemy(troll, fuling));
            // The walk only pulls them along. Distances are not checked.
            yield return WalkWatch(Vector3.forward, 5f, false, lt, x => { });
            yield return new WaitForSecondsRealtime(1.5f);
            yield return MainShot("fight_01_led", Look(p.transform.position + Vector3.up * 1.5f + Vector3.back * 2f, 160f, 11f, 3.5f));

            // Health before the release. Either creature losing health proves the fight.
            float th = troll.GetHealth(), fh = fuling.GetHealth();
            p.Interact(troll.gameObject, false, false);
            yield return new WaitForSecondsRealtime(0.4f);
            p.Interact(fuling.gameObject, false, false);
            yield return WaitFor(() => lt.State == AnimalLeash.Gameplay.LeashState.Free && lf.State == AnimalLeash.Gameplay.LeashState.Free, 3f);
            var pit = Vector3.Lerp(troll.transform.position, fuling.transform.position, 0.5f);
            // The player steps 14 m south in five hops of 2.8 m.
            yield return StepTo(p, p.transform.position + Vector3.back * 14f);
            // Up to 40 s for the first damage or death.
            yield return WaitFor(() => troll.GetHealth() < th || fuling.GetHealth() < fh || troll.IsDead() || fuling.IsDead(), 40f);
            Check(troll.GetHealth() < th || fuling.GetHealth() < fh,
                $"let go side by side, they fight: troll {troll.GetHealth():0}/{th:0}, Fuling {fuling.GetHealth():0}/{fh:0}");
            yield return new WaitForSecondsRealtime(1.5f);
            yield return MainShot("fight_02_free", Look(pit + Vector3.up * 1.5f, 200f, 12f, 4f));

            Kill(troll); Kill(fuling);
            p.SetGhostMode(false);
            ForcePull = null;
        }

        /// <summary>Spawns a wild creature on the ground at the given place; it does not breed.</summary>
        private Character SpawnWild(string prefab, Vector3 at, float yaw)
        {
            // Notes an unknown prefab and returns null.
            var go = ZNetScene.instance.GetPrefab(prefab);
            if (go == null) { _report.Add("spawn: no prefab " + prefab); return null; }
            // Placed 0.3 m above the ground so it does not start inside the terrain.
            at.y = ZoneSystem.instance.GetGroundHeight(at) + 0.3f;
            var obj = UnityEngine.Object.Instantiate(go, at, Quaternion.Euler(0f, yaw, 0f));
            // Tracked so the next Stage removes it.
            _spawned.Add(obj);
            var proc = obj.GetComponent<Procreation>();
            if (proc != null) UnityEngine.Object.Destroy(proc); // a brood must not appear next to the test creature
            var z = obj.GetComponent<ZNetView>();
            if (z != null && z.GetZDO() != null) z.GetZDO().Set("WB_Evaluated", true);
            return obj.GetComponent<Character>();
        }

        /// <summary>Spawns a tamed creature that stays where it is put.</summary>
        private Character SpawnTame(string prefab, Vector3 at, float yaw = 0f, int stars = 0)
        {
            var go = ZNetScene.instance.GetPrefab(prefab);
            if (go == null) { _report.Add("spawn: no prefab " + prefab); return null; }
            at.y = ZoneSystem.instance.GetGroundHeight(at) + 0.3f;
            var obj = UnityEngine.Object.Instantiate(go, at, Quaternion.Euler(0f, yaw, 0f));
            _spawned.Add(obj);
            var c = obj.GetComponent<Character>();
            var tameable = obj.GetComponent<Tameable>();
            // Creatures with a Tameable go through Tame. Others are only flagged as tamed.
            if (tameable != null) tameable.Tame();
            else c.SetTamed(true);
            // The level is stars + 1, so two stars give level 3. Zero stars leave the prefab's
            // level unchanged.
            if (stars > 0) c.SetLevel(stars + 1);
            var ai = obj.GetComponent<MonsterAI>();
            if (ai != null)
            {
                // No follow target, no random movement range and a very long random-move interval
                // keep it where it was put.
                ai.SetFollowTarget(null);
                ai.m_randomMoveRange = 0f;
                ai.m_randomMoveInterval = 9999f;
            }
            var proc = obj.GetComponent<Procreation>();
            if (proc != null) UnityEngine.Object.Destroy(proc);
            var z = obj.GetComponent<ZNetView>();
            if (z != null && z.GetZDO() != null) z.GetZDO().Set("WB_Evaluated", true);
            return c;
        }

        private void Kill(Character c)
        {
            // Only valid network objects are destroyed, so a null or already removed creature is
            // ignored.
            if (c != null && c.m_nview != null && c.m_nview.IsValid()) ZNetScene.instance.Destroy(c.gameObject);
        }

        private void GiveMonsterLeash(int rank)
        {
            // Item.Make builds an item of that quality. A null result is noted and nothing is
            // added.
            var item = Item.Make(rank);
            if (item == null) { _report.Add("no monster leash item"); return; }
            Player.m_localPlayer.GetInventory().AddItem(item);
        }

        /// <summary>
        /// Counts leash items in the pack: all ranks when rank is 0, otherwise only that quality.
        /// </summary>
        private static int MonsterLeashes(int rank = 0) =>
            Player.m_localPlayer.GetInventory().GetAllItems().Count(i =>
                Item.Is(i) && (rank == 0 || i.m_quality == rank));

        /// <summary>Uses the inventory's leash of this rank on a creature by hovering it and
        /// using the item; true when a leash was spent.</summary>
        private bool UseOn(Character c, int rank)
        {
            // Takes the first leash of that quality, points the player's hover at the creature and
            // uses the item. Success is read from the count of that rank going down.
            var p = Player.m_localPlayer;
            var inv = p.GetInventory();
            var item = inv.GetAllItems().FirstOrDefault(i =>
                Item.Is(i) && i.m_quality == rank);
            // Also returns false for a null creature, with the same note.
            if (item == null || c == null) { _report.Add("no rank " + rank + " monster leash in the inventory"); return false; }
            int had = MonsterLeashes(rank);
            p.m_hovering = c.gameObject;
            p.UseItem(null, item, false);
            return MonsterLeashes(rank) < had;
        }

        // ------------------------------------------------------------- other players

        /// <summary>Logs when a leash slips, when the player dies and when its health drops to
        /// almost nothing, each with its stack trace.</summary>
        private static void ProbeSlips()
        {
            // Patches three methods with prefixes that only log. Prefixes that return void let the
            // original method run after them.
            if (_probe != null) return;
            // A Harmony id of its own keeps these patches apart from the plugin's other patches.
            _probe = new Harmony("example.monsterleash.slipprobe");
            _probe.Patch(AccessTools.Method(typeof(Leash), "Slip"), new HarmonyMethod(typeof(SelfTest), "SlipPrefix"));
            _probe.Patch(AccessTools.Method(typeof(Player), "OnDeath"), new HarmonyMethod(typeof(SelfTest), "DeathPrefix"));
            _probe.Patch(AccessTools.Method(typeof(Character), "SetHealth"), new HarmonyMethod(typeof(SelfTest), "HealthPrefix"));
        }

        /// <summary>
        /// Logs the dying player's name, health, god and ghost state, the last hit and the current
        /// stack trace as a warning.
        /// </summary>
        private static void DeathPrefix(Player __instance)
        {
            var hit = __instance.m_lastHit;
            MonsterLeashPlugin.Log.LogWarning(string.Format("DEATH {0} health {1} god {2} ghost {3} lastHit {4}\n{5}",
                __instance.GetPlayerName(), __instance.GetHealth(), __instance.InGodMode(), __instance.InGhostMode(),
                hit != null ? hit.m_hitType + " dmg " + hit.GetTotalDamage() + " by " + (hit.GetAttacker() != null ? hit.GetAttacker().name : "-") : "none",
                Environment.StackTrace));
        }

        private static void HealthPrefix(Character __instance, float health)
        {
            // Only the local player at health 1 or below. Other characters and ordinary health
            // changes are ignored.
            if (__instance != Player.m_localPlayer || health > 1f) return;
            MonsterLeashPlugin.Log.LogWarning($"HEALTH {health} god {__instance.InGodMode()}\n{Environment.StackTrace}");
        }

        private static void SlipPrefix(Leash __instance, int reason)
        {
            // Wrapped in try, so a failure while logging never escapes into the patched Slip.
            try
            {
                // Looks up the holder from the leash's HolderId. A missing holder is logged as
                // found False with a distance of -1.
                var holder = Leash.FindPlayer(__instance.HolderId);
                MonsterLeashPlugin.Log.LogWarning(string.Format("SLIP {0} reason {1} holder {2} found {3} dead {4} rider {5} dist {6:0.0} rope {7:0.0}\n{8}",
                    __instance.name, reason, __instance.HolderId, holder != null, holder?.IsDead(), __instance.Tame?.HaveRider(),
                    holder != null ? Vector3.Distance(holder.transform.position, __instance.transform.position) : -1f,
                    __instance.RopeLength, Environment.StackTrace));
            }
            catch (Exception e)
            {
                MonsterLeashPlugin.Log.LogWarning("SLIP probe: " + e.Message);
            }
        }

        /// <summary>The owner's side of requests from other players: the RPCs are called by
        /// hand as if sent by two remote players.</summary>
        private IEnumerator RemoteScene()
        {
            yield return Stage(8);
            var at = _stage;
            var p = Player.m_localPlayer;
            Stand(p, at);
            p.SetGhostMode(true);
            // A 600 s struggle and a ForcePull of false mean nothing ends on its own during the
            // checks.
            Cfg.StruggleSeconds.Value = 600f;
            ForcePull = (wild, fr) => false;

            var troll = SpawnWild("Troll", at + new Vector3(0f, 0f, 3f), 180f);
            yield return new WaitForSecondsRealtime(1.5f);
            Check(troll.GetComponent<AnimalLeash.Gameplay.Leash>() == null,
                "a wild troll has no leash components of its own (Animal Leash gives them only to tameable ones)");
            // the owner adds the components when asked
            Hooks.RPC_Attach(4711001, troll.m_nview.GetZDO().m_uid);
            // Read back right after the RPC_Attach call, which this game makes with 4711001 as
            // sender and the troll's ZDO id, as the owner of the troll.
            var l = troll.GetComponent<AnimalLeash.Gameplay.Leash>();
            var w = troll.GetComponent<Wild>();
            Check(l != null && w != null, "the owner adds them when another player asks (ML_Attach)");
            if (l == null || w == null) yield break;

            w.RPC_PutOn(4711001, 3, true);     // player A asks with rank 3
            w.RPC_PutOn(4711002, 17, true);    // player B with Gleipnir
            // Player A's PutOn request carries the look that RankRecipes.LookOf gives for rank 3.
            // Rank 3 is below the troll's rank, so the leash stays Free and the troll stays
            // unmarked.
            l.RPC_Request(4711001, Request(AnimalLeash.Gameplay.LeashOp.PutOn, 9100001, "PlayerA", (AnimalLeash.Gameplay.LeashKind)RankRecipes.LookOf(3)));
            Check(l.State == AnimalLeash.Gameplay.LeashState.Free && !w.IsWild, "player A's rank 3 leash does not hold a troll: " + l.State);
            l.RPC_Request(4711002, Request(AnimalLeash.Gameplay.LeashOp.PutOn, 9100002, "PlayerB", (AnimalLeash.Gameplay.LeashKind)RankRecipes.LookOf(17)));
            // Player B's request with the Gleipnir look is taken. The holder must be the player id
            // written in B's package.
            Check(l.State == AnimalLeash.Gameplay.LeashState.Led && l.HolderId == 9100002, $"player B's Gleipnir does: {l.State} held by {l.HolderId}");
            Check(w.Rank == 17 && w.IsWild, "with B's rank, not A's: " + w.Rank);
            // Left is just under the 600 s struggle, so a value above 590 means the struggle clock
            // started with this request.
            Check(w.Left > 590f && !w.Subdued, "its struggle has started: " + w.Left.ToString("0"));
            // Keys.Kept is read as a bool from the troll's ZDO.
            Check(troll.m_nview.GetZDO().GetBool(Keys.Kept, false), "and it is kept from despawning");

            // a bear (tameable) has Animal Leash's components already
            var bear = SpawnWild("Bjorn", at + new Vector3(4f, 0f, 3f), 180f);
            yield return new WaitForSecondsRealtime(1.5f);
            var lb = bear.GetComponent<AnimalLeash.Gameplay.Leash>();
            var wb = bear.GetComponent<Wild>();
            Check(lb != null && wb != null, "a bear (tameable) has the components already");
            // The bear's components already exist, so RPC_Attach is not called. No RPC_PutOn is
            // made for the bear before this request.
            if (lb != null)
            {
                // a request without its rank is refused
                lb.RPC_Request(4711001, Request(AnimalLeash.Gameplay.LeashOp.PutOn, 9100001, "PlayerA", AnimalLeash.Gameplay.LeashKind.Chain));
                Check(lb.State == AnimalLeash.Gameplay.LeashState.Free && !wb.IsWild, "a request without its rank is refused: " + lb.State);
                Check(!bear.m_nview.GetZDO().GetBool(Keys.Kept, false), "and leaves no mark on the bear");
            }

            // the owner's own tables refuse it at full health and take it when it is weakened
            var eik = SpawnWild("Eikthyr", at + new Vector3(-5f, 0f, 5f), 180f);
            // Eikthyr has no components after spawning, so RPC_Attach is called for it, as for the
            // troll.
            yield return new WaitForSecondsRealtime(1.5f);
            Hooks.RPC_Attach(4711001, eik.m_nview.GetZDO().m_uid);
            var le = eik.GetComponent<AnimalLeash.Gameplay.Leash>();
            var we = eik.GetComponent<Wild>();
            if (le != null && we != null)
            {
                // The rank 17 PutOn is sent, then the request, at full health, which is refused.
                // Health is set to 20 %, the PutOn is sent again, and the same request is then
                // taken.
                we.RPC_PutOn(4711001, 17, true);
                le.RPC_Request(4711001, Request(AnimalLeash.Gameplay.LeashOp.PutOn, 9100001, "PlayerA", AnimalLeash.Gameplay.LeashKind.GleipnirLook));
                Check(le.State == AnimalLeash.Gameplay.LeashState.Free, "the owner refuses Gleipnir on Eikthyr at full health: " + le.State);
                eik.SetHealth(eik.GetMaxHealth() * 0.2f);
                we.RPC_PutOn(4711001, 17, true);
                le.RPC_Request(4711001, Request(AnimalLeash.Gameplay.LeashOp.PutOn, 9100001, "PlayerA", AnimalLeash.Gameplay.LeashKind.GleipnirLook));
                Check(le.State == AnimalLeash.Gameplay.LeashState.Led && we.IsWild, "and takes it at 20 %: " + le.State);
            }
            else Check(false, "Eikthyr got no components");
            Kill(troll); Kill(bear); Kill(eik);
            ForcePull = null;
            p.SetGhostMode(false);
        }

        private static ZPackage Request(AnimalLeash.Gameplay.LeashOp op, long player, string name, AnimalLeash.Gameplay.LeashKind kind)
        {
            // Builds a request field by field: operation, player id, player name, a zero position,
            // an empty ZDOID, the look, an up vector, then fixed int and bool values. SetPos(0)
            // rewinds it so the handler reads from the first field.
            var pkg = new ZPackage();
            pkg.Write((int)op); pkg.Write(player); pkg.Write(name);
            pkg.Write(Vector3.zero); pkg.Write(ZDOID.None);
            pkg.Write((int)kind); pkg.Write(Vector3.up); pkg.Write(777); pkg.Write(false);
            pkg.SetPos(0);
            return pkg;
        }

        /// <summary>As a client of the dedicated test server: the server's settings, ranks and
        /// costs reach the client; a troll is led until subdued and let go; a bear held for
        /// 10 s then breaks free, its escape counted and the leash left beside it.</summary>
        private IEnumerator MpScene()
        {
            // Installs the logging probes, then checks that the server's settings arrived, before
            // any creature is spawned.
            ProbeSlips();
            Check(!ZNet.instance.IsServer(), "this game is a client of a dedicated server");
            // Synced settings get up to 20 s to reach the client.
            yield return WaitFor(() => Mathf.Approximately(Cfg.StruggleSeconds.Value, MpStruggleSeconds), 20f);
            Check(Mathf.Approximately(Cfg.StruggleSeconds.Value, MpStruggleSeconds) && Cfg.Struggles.Value == MpStruggles,
                $"the server's struggle settings reached the client: {Cfg.StruggleSeconds.Value} s, {Cfg.Struggles.Value} pulls");
            // Cfg.Ranks must equal MpRanks as text, and Ranks.For must then give the troll rank 3.
            Check(Cfg.Ranks.Value == MpRanks && Ranks.For(ZNetScene.instance.GetPrefab("Troll").GetComponent<Character>()).Rank == 3,
                "the server's own ranks apply on the client (troll: rank 3)");
            var first = ObjectDB.instance.m_recipes.FirstOrDefault(r => r != null && r.m_item != null && r.m_item.name == "ML_MonsterLeash" &&
                                                                        r.m_craftingStation != null && r.m_craftingStation.name == "piece_workbench");
            var cost4 = AnimalLeash.Core.RecipeText.Parse(MpRank4);
            // The same rule as in RulesScene: every parsed amount must match at quality 4, and no
            // other material may have an amount there.
            bool same = first != null &&
                        cost4.All(kv => first.m_resources.Any(q => q.m_resItem.name == kv.Key && q.GetAmount(4) == kv.Value)) &&
                        first.m_resources.Count(q => q.GetAmount(4) > 0) == cost4.Count;
            Check(same, "the server's cost of rank 4 is the client's recipe");

            yield return Stage(1);
            var at = _stage;
            var p = Player.m_localPlayer;
            Stand(p, at);
            p.SetGhostMode(true);
            int pulls = 0;
            // Counts pulls and never frees, so the count must equal the server's MpStruggles.
            ForcePull = (wb, fr) => { pulls++; return false; };

            var troll = SpawnWild("Troll", at + new Vector3(0f, 0f, 3f), 180f);
            yield return new WaitForSecondsRealtime(2f);
            // Ownership of the spawned troll is checked before the leash is used on it.
            Check(troll.m_nview.IsOwner(), "the client owns the troll it met");
            GiveMonsterLeash(3);
            Check(UseOn(troll, 3), "a rank 3 leash goes on the troll (the server's rank)");
            var l = Leash.Of(troll.gameObject);
            var w = troll.GetComponent<Wild>();
            yield return WaitFor(() => l != null && l.State == AnimalLeash.Gameplay.LeashState.Led, 4f);
            Check(l != null && l.State == AnimalLeash.Gameplay.LeashState.Led && w != null && w.IsWild, "led and wild: " + l?.State);
            if (l == null || l.State != AnimalLeash.Gameplay.LeashState.Led) yield break;
            yield return WalkWatch(Vector3.back, 5f, false, l, x => { });
            // Up to 45 s, more than the server's 30 s struggle.
            yield return WaitFor(() => w.Subdued, 45f);
            Check(w.Subdued && pulls == MpStruggles, $"subdued after the server's {MpStruggles} pulls: {w.Subdued}, {pulls}");
            int had = MonsterLeashes(3);
            p.Interact(troll.gameObject, false, false);
            yield return WaitFor(() => l.State == AnimalLeash.Gameplay.LeashState.Free, 4f);
            yield return new WaitForSecondsRealtime(0.8f);
            Check(l.State == AnimalLeash.Gameplay.LeashState.Free && MonsterLeashes(3) == had + 1, $"let go, the rank 3 leash comes back: {had} → {MonsterLeashes(3)}");
            Kill(troll);
            yield return new WaitForSecondsRealtime(0.5f);
            // God mode was set in EnterServer and again in Stage, and must still be on.
            Check(!p.IsDead() && p.InGodMode(), "the player is alive and the test's god mode holds (admin on the test server)");

            // a bear that holds still for 10 s, then breaks free
            Cfg.StruggleSeconds.Value = MpStruggleSeconds;
            // freeAfter starts at float.MaxValue, so Time.time never exceeds it and every pull
            // holds. Setting it to the current time after 10 s makes the next pull break free.
            float freeAfter = float.MaxValue;
            ForcePull = (wb, fr) => Time.time > freeAfter;
            var bear = SpawnWild("Bjorn", p.transform.position + new Vector3(0f, 0f, 3.5f), 180f);
            yield return new WaitForSecondsRealtime(2f);
            GiveMonsterLeash(4);
            Check(UseOn(bear, 4), "a rank 4 leash goes on a bear");
            var lb = Leash.Of(bear.gameObject);
            yield return WaitFor(() => lb != null && lb.State == AnimalLeash.Gameplay.LeashState.Led, 4f);
            var bearWild = bear.GetComponent<Wild>();
            float since = Time.time;
            // WaitFor returns early if the leash state changes, and the check then fails, showing
            // the elapsed time.
            yield return WaitFor(() => lb.State != AnimalLeash.Gameplay.LeashState.Led, 10f);
            Check(lb.State == AnimalLeash.Gameplay.LeashState.Led, $"the wild bear stays on the leash for 10 s: {lb.State} after {Time.time - since:0.0} s");
            freeAfter = Time.time;
            // Up to six notes, 0.5 s apart, while the bear is not yet free, recording ownership,
            // distance, height, velocity, holder and rope.
            for (int i = 0; i < 6 && lb.State != AnimalLeash.Gameplay.LeashState.Free; i++)
            {
                Note(string.Format("bear t{0:0.0}: state {1} wild {2} owner {3} left {4:0.0} done {5} dist {6:0.0} dy {7:0.0} vel {8} holder {9} me {10} players {11} rope {12:0.0}",
                    i * 0.5f, lb.State, bearWild?.IsWild, bear.m_nview.IsOwner(), bearWild?.Left, bearWild?.Done,
                    Utils.DistanceXZ(bear.transform.position, p.transform.position), bear.transform.position.y - p.transform.position.y,
                    bear.m_body.linearVelocity, lb.Zdo.GetLong(AnimalLeash.Gameplay.Keys.Holder, 0L), p.GetPlayerID(),
                    Player.GetAllPlayers().Count, lb.RopeLength));
                yield return new WaitForSecondsRealtime(0.5f);
            }
            // Then up to 35 s for the break, a little more than one 30 s struggle.
            yield return WaitFor(() => lb.State == AnimalLeash.Gameplay.LeashState.Free, 35f);
            yield return new WaitForSecondsRealtime(1f);
            var drop = UnityEngine.Object.FindObjectsByType<ItemDrop>(FindObjectsSortMode.None)
                .FirstOrDefault(d => Item.Is(d.m_itemData) && Vector3.Distance(d.transform.position, bear.transform.position) < 6f);
            Check(lb.State == AnimalLeash.Gameplay.LeashState.Free, "it broke free: " + lb.State);
            // The escape count is read straight from the ZDO under Keys.Escapes.
            Check(bear.m_nview.GetZDO().GetInt(Keys.Escapes, 0) == 1, "the escape is counted: " + bear.m_nview.GetZDO().GetInt(Keys.Escapes, 0));
            Check(drop != null && drop.m_itemData.m_quality == 4, "the rank 4 leash lies beside it: " + (drop != null ? drop.m_itemData.m_quality.ToString() : "none"));
            ForcePull = null;
            Kill(troll);
            Kill(bear);
            if (drop != null) ZNetScene.instance.Destroy(drop.gameObject);
            p.SetGhostMode(false);
        }

        /// <summary>A wild cub on the leash grows up into a bear; the bear keeps the leash, its
        /// rank and the wild mark, and gives the leash back when let go.</summary>
        private IEnumerator GrowScene()
        {
            yield return Stage(7);
            var at = _stage;
            var p = Player.m_localPlayer;
            Stand(p, at);
            Cfg.StruggleSeconds.Value = 600f;
            ForcePull = (wb, fr) => false;         // this is about keeping the leash, not about losing it
            p.SetGhostMode(true);

            // A cub 2.5 m north of the centre, to take a rank 3 leash.
            var cub = SpawnWild("Bjorn_cub", at + new Vector3(0f, 0f, 2.5f), 180f);
            yield return new WaitForSecondsRealtime(1.5f);
            GiveMonsterLeash(3);
            Check(UseOn(cub, 3), "a rank 3 leash goes on a wild bear cub");
            var l = Leash.Of(cub.gameObject);
            yield return WaitFor(() => l != null && l.State == AnimalLeash.Gameplay.LeashState.Led, 3f);
            Check(l != null && l.State == AnimalLeash.Gameplay.LeashState.Led && cub.GetComponent<Wild>().IsWild, "the cub is led, wild");
            if (l == null || l.State != AnimalLeash.Gameplay.LeashState.Led) yield break;
            // Kept so the grown bear can be found where the cub stood.
            var was = cub.transform.position;

            // grow it up now: no growing time, and spawned long ago
            var growup = cub.GetComponent<Growup>();
            // 50,000,000 ticks of 100 ns each is 5 s in the past, which is more than a growing
            // time of 0. GrowUpdate is then called directly instead of waiting for it.
            growup.m_growTime = 0f;
            cub.m_nview.GetZDO().Set(ZDOVars.s_spawnTime, ZNet.instance.GetTime().Ticks - 50000000L);
            growup.GrowUpdate();
            yield return new WaitForSecondsRealtime(1.5f);
            // The grown bear is a different character. It is found as any Bjorn within 3 m of
            // where the cub was.
            Character grown = Character.GetAllCharacters().FirstOrDefault(x => x != null && Utils.GetPrefabName(x.gameObject) == "Bjorn" && Vector3.Distance(x.transform.position, was) < 3f);
            Check(grown != null, "it grew into a bear");
            if (grown == null) yield break;
            // Added to _spawned so the next Stage removes it if it is still there.
            _spawned.Add(grown.gameObject);
            var lg = Leash.Of(grown.gameObject);
            var wg = grown.GetComponent<Wild>();
            Check(lg != null && lg.State == AnimalLeash.Gameplay.LeashState.Led && lg.LedBy(p.GetPlayerID()), "the bear keeps the leash: " + lg?.State);
            Check(wg != null && wg.IsWild && wg.Rank == 3, $"and its rank 3 and the wild mark: {wg?.Rank} {wg?.IsWild}");

            // and it lets go when asked
            int had = MonsterLeashes(3);
            p.Interact(grown.gameObject, false, false);
            yield return WaitFor(() => lg.State == AnimalLeash.Gameplay.LeashState.Free, 3f);
            yield return new WaitForSecondsRealtime(0.5f);
            Check(MonsterLeashes(3) == had + 1, $"let go, the rank 3 leash comes back: {had} → {MonsterLeashes(3)}");

            Kill(grown);
            p.SetGhostMode(false);
            ForcePull = null;
        }

        /// <summary>The crafting stations, for real: for each rank from 1 to 16 the leash is
        /// listed once for its upgrade at its station, the recipe asks for exactly that rank's
        /// materials, and crafting uses them all. Shots of the panel at a few ranks.</summary>
        private IEnumerator CraftScene()
        {
            yield return Stage(5);
            var at = _stage;
            var p = Player.m_localPlayer;
            p.SetGhostMode(true);
            // Saves the 17 station settings, then rewrites each as the same station at level 1.
            // They are restored after the last rank.
            var original = Cfg.Station.Select(e => e.Value).ToArray();
            for (int i = 0; i < 17; i++)
            {
                var kv = AnimalLeash.Core.RecipeText.Station(original[i]);
                Cfg.Station[i].Value = kv.Key + ":1";   // level 1 everywhere: the test stations have no extensions
            }
            // One frame passes after the change before any station is built.
            yield return null;
            var station = new Dictionary<string, CraftingStation>();
            float x = 0f;
            // Workbench, forge and black forge in a row, 6 m apart and 3 m north of the centre,
            // facing south.
            foreach (var name in new[] { "piece_workbench", "forge", "blackforge" })
            {
                var pos = at + new Vector3(x, 0f, 3f);
                pos.y = ZoneSystem.instance.GetGroundHeight(pos);
                var obj = UnityEngine.Object.Instantiate(ZNetScene.instance.GetPrefab(name), pos, Quaternion.Euler(0f, 180f, 0f));
                _spawned.Add(obj);
                var cs = obj.GetComponent<CraftingStation>();
                cs.m_craftRequireRoof = false;          // the stage has no roof
                cs.m_craftRequireFire = false;          // or fuel
                station[name] = cs;
                x += 6f;
            }
            yield return new WaitForSecondsRealtime(1.5f);

            // Adds the leash's name to m_knownRecipes before any station is opened.
            p.m_knownRecipes.Add("$ml_item_leash");
            var gui = InventoryGui.instance;
            // Each pass upgrades the leash from rank to rank + 1, so ranks 2 to 17 are each
            // crafted once, at the station configured for the target rank.
            for (int rank = 1; rank < 17; rank++)
            {
                var next = rank + 1;
                var nextStation = AnimalLeash.Core.RecipeText.Station(RankRecipes.Station[next - 1]);
                string sname = nextStation.Key;
                CraftingStation bench = station[sname];
                // an empty inventory, then exactly what is asked for
                foreach (var old in p.GetInventory().GetAllItems().ToList()) p.GetInventory().RemoveItem(old);
                // After the pack is emptied, it gets the current leash and exactly the target
                // rank's materials, so any leftover item means something was not used.
                GiveMonsterLeash(rank);
                var cost = AnimalLeash.Core.RecipeText.Parse(RankRecipes.Cost[next - 1]);
                foreach (var kv in cost) p.GetInventory().AddItem(ObjectDB.instance.GetItemPrefab(kv.Key), kv.Value);
                // The player stands 1.4 m south of the station and faces it, and the interaction
                // opens its crafting panel.
                Stand(p, bench.transform.position + new Vector3(0f, 0f, -1.4f));
                yield return new WaitForSecondsRealtime(0.6f);
                p.SetLookDir((bench.transform.position - p.transform.position).normalized);
                bench.Interact(p, false, false);
                yield return new WaitForSecondsRealtime(0.6f);

                gui.OnTabUpgradePressed();
                yield return new WaitForSecondsRealtime(0.6f);
                var q = gui.m_availableRecipes.Where(pair =>
                    pair.Recipe != null && pair.Recipe.m_item != null && pair.Recipe.m_item.name == "ML_MonsterLeash").ToList();
                // There must be exactly one entry for the leash, and it must be the upgrade of the
                // current rank.
                bool ok = q.Count == 1 && q[0].ItemData != null && q[0].ItemData.m_quality == rank;
                Check(ok, $"rank {rank} → {next}: the leash is listed once for its upgrade at the {sname}: {q.Count}");
                // On a miss the panel is closed and the next rank is tried. That pass rebuilds the
                // pack from scratch.
                if (!ok) { gui.Hide(); continue; }
                var rec = q[0].Recipe;
                // the recipe asks only for what this step must add
                var asked = string.Join(", ", rec.m_resources.Where(r => r.GetAmount(next) > 0).Select(r => $"{r.m_resItem.name} {r.GetAmount(next)}"));
                var want = string.Join(", ", cost.Select(kv => kv.Key + " " + kv.Value));
                Check(rec.m_resources.Count(r => r.GetAmount(next) > 0) == cost.Count &&
                      cost.All(kv => rec.m_resources.Any(r => r.m_resItem.name == kv.Key && r.GetAmount(next) == kv.Value)),
                    $"rank {next} asks for its own materials: {asked} (want {want})");
                // HaveRequirements is asked for quality next with the pack as it was built.
                Check(p.HaveRequirements(rec, false, next, 1), $"with exactly those in the pack, rank {next} can be made");

                // a shot of the crafting panel at a few ranks
                if (rank == 1 || rank == 4 || rank == 16)
                {
                    // At ranks 1, 4 and 16 the target ranks are 2, 5 and 17, which gives
                    // craft_rank02, craft_rank05 and craft_rank17.
                    gui.SetRecipe(gui.m_availableRecipes.IndexOf(q[0]), true);
                    yield return new WaitForSecondsRealtime(0.5f);
                    yield return Shot($"craft_rank{next:00}");
                }
                // The recipe and the upgrade item are set directly on the panel before DoCrafting,
                // so the selected list row does not matter.
                gui.m_craftRecipe = rec;
                gui.m_craftUpgradeItem = q[0].ItemData;
                gui.DoCrafting(p);
                yield return new WaitForSecondsRealtime(0.4f);
                var leash = p.GetInventory().GetAllItems().FirstOrDefault(it => Item.Is(it));
                int leftover = p.GetInventory().GetAllItems().Count(it => !Item.Is(it));
                // The only leash left must have the target quality, and no other item may remain.
                Check(leash != null && leash.m_quality == next && leftover == 0,
                    $"upgraded to rank {next}, every material used: rank {leash?.m_quality}, {leftover} items left");
                gui.Hide();
                yield return new WaitForSecondsRealtime(0.4f);
            }
            // Restores the saved station texts.
            for (int i = 0; i < 17; i++) Cfg.Station[i].Value = original[i];
            p.SetGhostMode(false);
        }

        /// <summary>Bosses: Eikthyr takes no leash at full health, takes one when weakened and
        /// is then likely to break free; a weakened Moder on the leash walks on the ground.</summary>
        private IEnumerator BossScene()
        {
            yield return Stage(3);
            var at = _stage;
            var p = Player.m_localPlayer;
            Stand(p, at);
            // 60 s and 3 pulls, and ForcePull never frees it.
            Cfg.StruggleSeconds.Value = 60f;
            Cfg.Struggles.Value = 3;
            ForcePull = (wb, fr) => false;
            p.SetGhostMode(true);

            var eik = SpawnWild("Eikthyr", at + new Vector3(0f, 0f, 5f), 180f);
            yield return new WaitForSecondsRealtime(2f);
            // Rank 2 and then rank 17 are tried at full health, and neither may go on.
            GiveMonsterLeash(2);
            UseOn(eik, 2);
            yield return new WaitForSecondsRealtime(1f);
            var l = Leash.Of(eik.gameObject);
            Check(l == null || l.State == AnimalLeash.Gameplay.LeashState.Free, "Eikthyr at full health takes no leash");
            GiveMonsterLeash(17);
            UseOn(eik, 17);
            yield return new WaitForSecondsRealtime(1f);
            l = Leash.Of(eik.gameObject);
            Check(l == null || l.State == AnimalLeash.Gameplay.LeashState.Free, "nor does it take Gleipnir at full health");
            Check(MonsterLeashes(17) == 1, "Gleipnir stays in the pack");
            p.m_hovering = eik.gameObject;
            Note("hover at full health: " + Flat(eik.GetHoverText()));
            // Only the first 20 characters of the weaken text, formatted with 25 and 100, must
            // appear, so only the opening of the message has to match.
            Check(Flat(eik.GetHoverText()).Contains(Lang.T("ml_hover_weaken", 25, 100).Substring(0, 20)), "the hover text says weaken it first");
            // At 20 % health the rank 2 leash must be taken.
            eik.SetHealth(eik.GetMaxHealth() * 0.2f);
            yield return new WaitForSecondsRealtime(0.5f);
            Check(UseOn(eik, 2), "weakened to 20 % it takes the rank 2 leash");
            l = Leash.Of(eik.gameObject);
            yield return WaitFor(() => l != null && l.State == AnimalLeash.Gameplay.LeashState.Led, 3f);
            Check(l != null && l.State == AnimalLeash.Gameplay.LeashState.Led, "Eikthyr is led: " + l?.State);
            if (l == null) yield break;

            var wild = eik.GetComponent<Wild>();
            Note($"Eikthyr's chance at 20 %: {wild.ChanceLeft():0.000}");
            // ChanceLeft above 0.6 for a boss on its own rank at 20 % health.
            Check(wild.ChanceLeft() > 0.6, "a boss on its own rank is very likely to break free");
            // Odds.Escape is called directly with 15 and boss set to true. At 20 % health the
            // chance must be above 0.25, and at 0 it must still be at least BossMinEscape.
            Check(Odds.Escape(Cfg.Tuning, 15, true, 0.2, 0) > 0.25, "even Gleipnir holds a boss only so-so: " + Odds.Escape(Cfg.Tuning, 15, true, 0.2, 0).ToString("0.000"));
            Check(Odds.Escape(Cfg.Tuning, 15, true, 0, 0) >= Cfg.BossMinEscape.Value, "a boss at its last breath on Gleipnir is still no sure catch: " + Odds.Escape(Cfg.Tuning, 15, true, 0, 0).ToString("0.000"));
            var pos0 = eik.transform.position;
            // A 6 s walk east, during which Eikthyr must move more than 6 m.
            yield return WalkWatch(Vector3.right, 6f, false, l, x => { });
            Check(Utils.DistanceXZ(eik.transform.position, pos0) > 6f, "Eikthyr comes along");
            yield return MainShot("boss_01_eikthyr", Look(eik.transform.position + Vector3.up * 1.6f, 200f, 8f, 2.5f));
            p.Interact(eik.gameObject, false, false);
            yield return WaitFor(() => l.State == AnimalLeash.Gameplay.LeashState.Free, 3f);
            Kill(eik);

            // Moder, weakened
            var moder = SpawnWild("Dragon", at + new Vector3(0f, 0f, 10f), 180f);
            yield return new WaitForSecondsRealtime(2f);
            // Moder is weakened to 15 % health.
            moder.SetHealth(moder.GetMaxHealth() * 0.15f);
            if (moder.IsFlying()) moder.Land();                      // it may start in the air; land it so it can be reached on foot
            // Up to 8 s for Moder to reach the ground.
            yield return WaitFor(() => moder.IsOnGround(), 8f);
            // StepTo brings the player to body radius plus 2 m from Moder, on the line toward the
            // player. Stand then puts it at body radius plus 1.5 m.
            yield return StepTo(p, moder.transform.position + (p.transform.position - moder.transform.position).normalized * (Leash.BodyRadiusOf(moder) + 2f));
            Note($"Moder before the leash: flying {moder.m_flying} onGround {moder.IsOnGround()} above {moder.transform.position.y - ZoneSystem.instance.GetGroundHeight(moder.transform.position):0.0} distance {Vector3.Distance(moder.transform.position, p.transform.position):0.0}");
            GiveMonsterLeash(9);
            Stand(p, moder.transform.position + (p.transform.position - moder.transform.position).normalized * (Leash.BodyRadiusOf(moder) + 1.5f));
            yield return new WaitForSecondsRealtime(0.3f);
            Check(UseOn(moder, 9), "weakened Moder takes a rank 9 leash");
            var lm = Leash.Of(moder.gameObject);
            yield return WaitFor(() => lm != null && lm.State == AnimalLeash.Gameplay.LeashState.Led, 3f);
            Check(lm != null && lm.State == AnimalLeash.Gameplay.LeashState.Led, "Moder is led: " + lm?.State);
            if (lm != null && lm.State == AnimalLeash.Gameplay.LeashState.Led)
            {
                // Four notes one second apart about flying, gravity and height, then an 8 s walk
                // south.
                for (int i = 0; i < 4; i++)
                {
                    Note(string.Format("Moder t{0}: flying {1} gravity {2} onGround {3} vel {4} above {5:0.0} holds {6}",
                        i, moder.m_flying, moder.m_body.useGravity, moder.IsOnGround(), moder.m_body.linearVelocity,
                        moder.transform.position.y - ZoneSystem.instance.GetGroundHeight(moder.transform.position), lm.Holds));
                    yield return new WaitForSecondsRealtime(1f);
                }
                yield return WalkWatch(Vector3.back, 8f, false, lm, x => { });
                yield return new WaitForSecondsRealtime(2f);
                Note($"Moder after walk: flying {moder.m_flying} gravity {moder.m_body.useGravity} onGround {moder.IsOnGround()} vel {moder.m_body.linearVelocity}");
                float dy = moder.transform.position.y - ZoneSystem.instance.GetGroundHeight(moder.transform.position);
                // Less than 3 m above the ground after the walk counts as walking on the ground.
                Check(dy < 3f, $"on the leash she walks on the ground: {dy:0.0} m above it");
                yield return MainShot("boss_02_moder", Look(moder.transform.position + Vector3.up * 3f, 150f, 22f, 7f));
                p.Interact(moder.gameObject, false, false);
                yield return WaitFor(() => lm.State == AnimalLeash.Gameplay.LeashState.Free, 3f);
            }
            Kill(moder);
            p.SetGhostMode(false);
            ForcePull = null;
        }

        /// <summary>Pictures: the hover texts on a wild and a led bear, a led troll with its rope
        /// drawn, and the Elder on the leash.</summary>
        private IEnumerator LookScene()
        {
            yield return Stage(6);
            var at = _stage;
            var p = Player.m_localPlayer;
            Stand(p, at);
            // A 300 s struggle and 10 pulls, never freed, with the rope's Diagnose flag switched
            // on.
            Cfg.StruggleSeconds.Value = 300f;
            AnimalLeash.Visual.LeashRope.Diagnose = true;
            Cfg.Struggles.Value = 10;
            ForcePull = (wb, fr) => false;
            p.SetGhostMode(true);

            var bear = SpawnWild("Bjorn", at + new Vector3(1.2f, 0f, 3f), 200f);
            GiveMonsterLeash(4);
            yield return new WaitForSecondsRealtime(2f);
            // Aims at the bear's centre point so its hover text shows in the HUD picture. The
            // hovered object's name is noted.
            yield return AimAt(p, bear.GetCenterPoint());
            yield return new WaitForSecondsRealtime(0.5f);
            Note("crosshair on the bear: " + Flat(p.GetHoverObject() != null ? p.GetHoverObject().name : "nothing"));
            yield return Shot("look_02_hover_wild");
            UseOn(bear, 4);
            var lb = Leash.Of(bear.gameObject);
            yield return WaitFor(() => lb != null && lb.State == AnimalLeash.Gameplay.LeashState.Led, 3f);
            yield return new WaitForSecondsRealtime(1.5f);
            // facing the creature is what makes the crosshair hover it
            yield return AimAt(p, bear.GetCenterPoint());
            yield return new WaitForSecondsRealtime(0.5f);
            yield return Shot("look_03_hover_struggle");
            p.Interact(bear.gameObject, false, false);
            yield return WaitFor(() => lb.State == AnimalLeash.Gameplay.LeashState.Free, 3f);   // its own action takes it off
            Kill(bear);

            var troll = SpawnWild("Troll", at + new Vector3(0f, 0f, 3f), 180f);
            yield return new WaitForSecondsRealtime(1.5f);
            UseOn(troll, 4);
            var l = Leash.Of(troll.gameObject);
            yield return WaitFor(() => l != null && l.State == AnimalLeash.Gameplay.LeashState.Led, 3f);
            // Two walks east, of 6 s and then 0.6 s, before the rope is checked and photographed.
            yield return WalkWatch(Vector3.right, 6f, false, l, x => { });
            yield return WalkWatch(Vector3.right, 0.6f, false, l, x => { });
            var rope = troll.GetComponent<AnimalLeash.Visual.LeashRope>();
            Check(l != null && l.State == AnimalLeash.Gameplay.LeashState.Led, "photo troll is led: " + l?.State);
            // The rope component's Visible and FitInfo values go into the message.
            Check(rope != null && rope.Visible, "its rope or chain is drawn: " + (rope != null ? rope.Visible + " " + rope.FitInfo : "no rope component"));
            var mid = Vector3.Lerp(p.transform.position, troll.transform.position, 0.5f);
            // Two pictures aimed at points above the middle of the pair: one from 13 m south, the
            // other from 10 m to the southwest and lower.
            yield return MainShot("look_01_troll", Look(mid + Vector3.up * 2.6f, 180f, 13f, 2.2f));
            yield return MainShot("look_01b_troll", Look(mid + Vector3.up * 2.4f, 135f, 10f, 1.4f));
            p.Interact(troll.gameObject, false, false);
            yield return WaitFor(() => l.State == AnimalLeash.Gameplay.LeashState.Free, 3f);
            Kill(troll);

            // The gd_king creature at 18 % health. The player steps to its body radius plus 2 m,
            // then uses a rank 5 leash on it.
            var elder = SpawnWild("gd_king", at + new Vector3(0f, 0f, 6f), 180f);
            yield return new WaitForSecondsRealtime(2f);
            elder.SetHealth(elder.GetMaxHealth() * 0.18f);
            yield return StepTo(p, elder.transform.position + (p.transform.position - elder.transform.position).normalized * (Leash.BodyRadiusOf(elder) + 2f));
            GiveMonsterLeash(5);
            UseOn(elder, 5);
            var le = Leash.Of(elder.gameObject);
            yield return WaitFor(() => le != null && le.State == AnimalLeash.Gameplay.LeashState.Led, 3f);
            var body = elder.m_body;
            Note($"Elder: walk {elder.m_walkSpeed} run {elder.m_runSpeed} speed {elder.m_speed} mass {body?.mass} kinematic {body?.isKinematic} radius {Leash.BodyRadiusOf(elder):0.00} rope {le?.RopeLength:0.00} distance {Utils.DistanceXZ(elder.transform.position, p.transform.position):0.0}");
            if (le != null && le.State == AnimalLeash.Gameplay.LeashState.Led)
            {
                // Up to seven 1 s walks west, with a note after each. It stops early once the
                // creature is no longer led.
                for (int i = 0; i < 7; i++)
                {
                    yield return WalkWatch(Vector3.left, 1f, false, le, x => { });
                    Note($"Elder t{i}: state {le.State} distance {Utils.DistanceXZ(elder.transform.position, p.transform.position):0.0} vel {body?.linearVelocity}");
                    if (le.State != AnimalLeash.Gameplay.LeashState.Led) break;
                }
                yield return new WaitForSecondsRealtime(1f);
                var mid2 = Vector3.Lerp(p.transform.position, elder.transform.position, 0.5f);
                yield return MainShot("look_04_elder", Look(mid2 + Vector3.up * 3f, 160f, 15f, 3f));
                p.Interact(elder.gameObject, false, false);
                yield return WaitFor(() => le.State == AnimalLeash.Gameplay.LeashState.Free, 3f);
            }
            else Note("the Elder was not led: " + le?.State);
            Kill(elder);
            p.SetGhostMode(false);
            ForcePull = null;
        }

        /// <summary>
        /// A bear, a wolf and a troll in turn. Each spawns 3.5 m north of the player, has its
        /// components listed, and gets a leash of the rank Ranks.For gives it. It is then watched
        /// for 8 s while the player stands still.
        /// </summary>
        private IEnumerator BearWalkScene()
        {
            yield return Stage(9);
            var at = _stage;
            var p = Player.m_localPlayer;
            Stand(p, at);
            p.SetGhostMode(true);
            Cfg.StruggleSeconds.Value = 600f; // never finishes here
            ForcePull = (wb, fr) => false;   // this is about walking, not about breaking free
            foreach (var kind in new[] { "Bjorn", "Wolf", "Troll" })
            {
                var creature = SpawnWild(kind, p.transform.position + new Vector3(0f, 0f, 3.5f), 180f);
                yield return new WaitForSecondsRealtime(1.5f);
                Note(kind + " components: " + string.Join(", ", creature.GetComponents<MonoBehaviour>().Select(m => m.GetType().FullName)));
                int rank = Ranks.For(creature).Rank;
                GiveMonsterLeash(rank);
                UseOn(creature, rank);
                var lc = Leash.Of(creature.gameObject);
                yield return WaitFor(() => lc != null && lc.State == AnimalLeash.Gameplay.LeashState.Led, 3f);
                // 16 samples 0.5 s apart make 8 s. A note is written on every second sample, so
                // once per second.
                for (int t = 0; t < 16; t++)
                {
                    if (t % 2 == 0) Note($"{kind} t{t * 0.5f:0.0}: {lc.State} dist {Utils.DistanceXZ(creature.transform.position, p.transform.position):0.0} vel {creature.m_body.linearVelocity} target {(creature.GetComponent<MonsterAI>()?.m_targetCreature ? creature.GetComponent<MonsterAI>().m_targetCreature.name : "-")} flee {creature.GetComponent<MonsterAI>()?.m_fleeIfLowHealth}");
                    yield return new WaitForSecondsRealtime(0.5f);
                }
                // The leash must still be Led at the end of the 8 s.
                Check(lc.State == AnimalLeash.Gameplay.LeashState.Led, $"{kind} stays on the leash for 8 s: " + lc.State);
                Kill(creature);
            }
            ForcePull = null;
            p.SetGhostMode(false);
        }
    }
}
