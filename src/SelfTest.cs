/*
 * Drives a scripted in-game flight check as a Unity coroutine and records what happened. Begin
 * starts Run, which switches the jet on and steers it through a series of scenarios by setting the
 * Test* fields on JetFlight, teleporting it with TestPose. After each step it waits, captures a
 * screenshot into the selftest folder and adds a measured line to an in-memory report. Update runs
 * every frame alongside the coroutine and reads the shared holdLevel and chasingBot flags, either
 * holding the jet at the pitch set by Hold or steering it onto a bot. Caught collects game errors
 * while the run is active. Once the folder is prepared, every exit from Run goes through Finish,
 * which clears the test inputs, detaches the log handler, writes report.txt and leaves a banner
 * for OnGUI.
 */
using System;
using System.Collections;
using System.Collections.Generic;
using System.IO;
using System.Reflection;
using System.Text;
using GameNetcodeStuff;
using UnityEngine;

namespace JetCheatMod
{
    // Flies the jet through a fixed script, takes screenshots at each step and
    // writes what it measured to selftest/report.txt.
    internal sealed class SelfTest : MonoBehaviour
    {
        /// <summary>
        /// Assigned in Awake, so it points at the most recently awakened component.
        /// </summary>
        internal static SelfTest Instance;
        /// <summary>
        /// Set at the start of Run and cleared by Finish, or by a failed folder setup. Begin
        /// refuses a second run while it is set, and Update does nothing without it.
        /// </summary>
        internal static bool Running;

        /// <summary>
        /// Output folder under Plugin.Folder. Its top-level files are deleted at the start of each
        /// run, so the screenshots and report left there come from the latest run.
        /// </summary>
        private string folder;
        private StringBuilder report;
        /// <summary>
        /// Counts every Error, Exception or Assert log message received during the run. Only the
        /// first 40 are copied into the report, but the final count includes all of them.
        /// </summary>
        private int errors;
        /// <summary>
        /// When true, Update overwrites TestTurn and TestRoll every frame to hold holdPitch. Steps
        /// that set those inputs by hand clear this flag first, or Update would undo them on the
        /// next frame.
        /// </summary>
        private bool holdLevel;
        private float holdPitch;
        /// <summary>
        /// Text drawn at the top right by OnGUI. Null hides it.
        /// </summary>
        private string banner;
        /// <summary>
        /// While true, Update's bot-chasing branch takes priority over holdLevel and drives turn,
        /// roll, throttle and fire.
        /// </summary>
        private bool chasingBot;
        /// <summary>
        /// Built on the first repaint in OnGUI and reused afterwards. Only its font size is
        /// recomputed each time.
        /// </summary>
        private GUIStyle style;

        private void Awake()
        {
            Instance = this;
        }

        /// <summary>
        /// Returns null when the test has started, or a short reason when it has not. A jet already
        /// in the air is refused because Run begins by calling Toggle to start the jet from the
        /// ground.
        /// </summary>
        internal string Begin()
        {
            if (Running)
            {
                return "SELF-TEST ALREADY RUNNING";
            }
            if (JetFlight.Flying)
            {
                return "LAND FIRST (EJECT)";
            }
            StartCoroutine(Run());
            return null;
        }

        /// <summary>
        /// Runs the whole script in a fixed order: take-off, cockpit checks, guns, altitude shots,
        /// space dogfight, moon views, an optional jump, trees, landing and boarding, a crash with
        /// parachute, a shot-down test, then the bot, squad and eject tests. After each risky stage
        /// it checks JetFlight.Flying and ends through Finish if the jet is gone, so later stages
        /// never run without a jet.
        /// </summary>
        private IEnumerator Run()
        {
            Running = true;
            errors = 0;
            folder = Path.Combine(Plugin.Folder, "selftest");
            bool prepared = true;
            // If clearing or creating the folder fails, the run ends here, before the log handler
            // is attached and without Finish, so no report is written. For that reason Running is
            // reset inside the catch.
            try
            {
                if (Directory.Exists(folder))
                {
                    foreach (string file in Directory.GetFiles(folder))
                    {
                        File.Delete(file);
                    }
                }
                Directory.CreateDirectory(folder);
            }
            catch (Exception ex)
            {
                Plugin.Log.LogError("Self-test could not prepare its folder: " + ex.Message);
                Running = false;
                prepared = false;
            }
            if (!prepared)
            {
                yield break;
            }

            report = new StringBuilder();
            // Attached only after the folder is ready. Finish is the only place that detaches it.
            Application.logMessageReceived += Caught;
            JetFlight jet = JetFlight.Instance;
            StartOfRound round = StartOfRound.Instance;
            Note("JetCheat self-test " + DateTime.Now.ToString("yyyy-MM-dd HH:mm:ss"));
            Note("Moon: " + (round != null && round.currentLevel != null ? round.currentLevel.PlanetName : "?")
                + ", in orbit: " + (round != null && round.inShipPhase)
                + ", screen " + Screen.width + "x" + Screen.height);
            banner = "SELF-TEST: HANDS OFF";
            yield return new WaitForSeconds(0.6f);
            yield return Shot("00_ground_before");

            // Toggle returns null on success, otherwise a reason that goes into the report.
            string problem = jet.Toggle();
            if (problem != null)
            {
                Note("Could not start the jet: " + problem);
                Finish();
                yield break;
            }
            // TestControl is set again after every fresh Toggle in this file, and Finish clears it
            // along with the other test inputs.
            jet.TestControl = true;
            jet.TestSetView(true);
            // Screenshots at roughly 0.5 s and then 1.1 s intervals sample the take-off sequence
            // at successive moments.
            yield return new WaitForSeconds(0.5f);
            yield return Shot("01_engine_start");
            yield return new WaitForSeconds(1.1f);
            yield return Shot("02_takeoff_climb");
            yield return new WaitForSeconds(1.1f);
            yield return Shot("03_takeoff_to_cockpit");
            yield return new WaitForSeconds(1.1f);
            yield return Shot("03b_takeoff_swoop");

            // Waits at most 4 s of scaled time for Launching to end. If it never ends, the run
            // continues anyway and relies on the Flying check below.
            float waited = 0f;
            while (jet.Launching && waited < 4f)
            {
                waited += Time.deltaTime;
                yield return null;
            }
            if (!JetFlight.Flying)
            {
                Note("Jet stopped during take-off.");
                Finish();
                yield break;
            }

            // Cockpit: level flight, throttle lever and walkie-talkie.
            Hold(5f);
            // Gives Update two seconds to bring the jet to the 5 degree pitch target before the
            // level-flight screenshot and the 3 s performance sample.
            yield return new WaitForSeconds(2f);
            yield return Shot("04_cockpit_level");
            Note(jet.ViewScan());
            yield return Measure("cockpit view", 3f);
            // Throttle +1 and -1 correspond to the W and S keys named in the note. Each setting is
            // held 0.8 s so the lever angle can be read after it moves.
            jet.TestThrottle = 1;
            yield return new WaitForSeconds(0.8f);
            yield return Shot("04b_lever_forward");
            float leverForward = jet.LeverAngle;
            jet.TestThrottle = -1;
            yield return new WaitForSeconds(0.8f);
            yield return Shot("04c_lever_back");
            Note("Throttle lever: " + leverForward.ToString("0") + " deg on W, " + jet.LeverAngle.ToString("0") + " deg on S");
            jet.TestThrottle = 0;
            // Transmitting and the player's walkie-talkie voice flags are read while TestTalk is
            // on, then again one frame after it is released, to show whether they clear.
            Walkie.Instance.TestTalk = true;
            yield return new WaitForSeconds(0.6f);
            yield return Shot("04d_walkie");
            PlayerControllerB player = jet.Player;
            Note("Walkie-talkie: talking " + Walkie.Instance.Transmitting
                + ", voice flags: into walkie " + (player != null && player.speakingToWalkieTalkie)
                + ", has walkie " + (player != null && player.holdingWalkieTalkie));
            Walkie.Instance.TestTalk = false;
            yield return null;
            Note("Walkie-talkie after letting go: talking " + Walkie.Instance.Transmitting
                + ", into walkie " + (player != null && player.speakingToWalkieTalkie));

            // Banking, chase view, afterburner and guns.
            holdLevel = false;
            jet.TestRoll = -1f;
            jet.TestTurn = new Vector2(30f, 0f);
            yield return new WaitForSeconds(0.6f);
            yield return Shot("05_cockpit_banking_right");
            jet.TestRoll = 0f;
            jet.TestTurn = Vector2.zero;
            // Inputs are zeroed and a 5 degree hold resumes before the view switches to chase.
            Hold(5f);
            yield return new WaitForSeconds(1.5f);
            jet.TestSetView(false);
            yield return new WaitForSeconds(1.2f);
            yield return Shot("06_chase_level");
            yield return Measure("chase view", 3f);
            jet.TestThrottle = 1;
            yield return new WaitForSeconds(1f);
            yield return Shot("07_chase_afterburner");
            jet.TestThrottle = 0;
            // Holds a -14 degree pitch target while the guns fire, first in chase view and then in
            // cockpit view.
            Hold(-14f);
            yield return new WaitForSeconds(1f);
            jet.TestFire = true;
            yield return new WaitForSeconds(1.3f);
            yield return Shot("08_chase_firing");
            jet.TestSetView(true);
            yield return new WaitForSeconds(0.8f);
            yield return Shot("09_cockpit_firing");
            jet.TestFire = false;
            holdLevel = false;
            // Ammo is read before and right after a 1.2 s burst, then again after 2.5 s idle, to
            // show consumption and any reload.
            int ammoBefore = jet.Ammo;
            jet.TestSetView(false);
            // Teleports the jet 250 m above the ground start with the nose rotated 28 degrees
            // about its side axis, flying at the configured minimum speed.
            jet.TestPose(jet.GroundStart + Vector3.up * 250f, jet.Facing * Quaternion.Euler(28f, 0f, 0f), Plugin.MinSpeed.Value);
            jet.TestTurn = Vector2.zero;
            jet.TestRoll = 0f;
            yield return new WaitForSeconds(0.3f);
            jet.TestFire = true;
            yield return new WaitForSeconds(1.2f);
            yield return Shot("09b_far_bursts");
            jet.TestFire = false;
            int ammoAfter = jet.Ammo;
            yield return new WaitForSeconds(2.5f);
            Note("Ammo: " + ammoBefore + " before, " + ammoAfter + " after firing, " + jet.Ammo
                + " after 2.5 s without firing (reloading " + jet.Reloading + ")");
            if (!JetFlight.Flying)
            {
                Note("Jet was lost during the control test.");
                Finish();
                yield break;
            }

            // Altitudes from the clouds up to space, then the dogfight.
            Vector3 start = jet.GroundStart;
            Quaternion yaw = jet.Facing;
            // Heights are offsets from the configured cloud, space and planet heights. Place does
            // nothing once the jet is gone, so a lost jet only skips screenshots until the Flying
            // check after the moon loop.
            yield return Place("10_below_clouds_cockpit", start, yaw, Plugin.CloudHeight.Value - 80f, 0f, true);
            yield return Place("11_in_clouds_cockpit", start, yaw, Plugin.CloudHeight.Value + 100f, 0f, true);
            yield return Place("12_over_clouds_chase", start, yaw, Plugin.CloudHeight.Value + 280f, -5f, false);
            yield return Place("13_cloud_horizon_cockpit", start, yaw, Plugin.CloudHeight.Value + 280f, -8f, true);
            yield return Place("14_space_horizon_cockpit", start, yaw, Plugin.SpaceHeight.Value + 300f, 0f, true);
            yield return Place("15_space_looking_up", start, yaw, Plugin.SpaceHeight.Value + 300f, 55f, true);
            yield return SpaceFight(start, yaw);
            yield return Place("16_globe_close_down", start, yaw, Plugin.PlanetHeight.Value + 250f, -65f, true);
            yield return Place("17_globe_mid_down", start, yaw, Plugin.PlanetHeight.Value + 1200f, -80f, true);
            yield return Place("18_globe_far_chase", start, yaw, Plugin.PlanetHeight.Value + 3000f, -35f, false);

            // Tries moon indices 0 and 1. Index 0 is shot from the cockpit and index 1 in chase
            // view, both from 1200 m above the planet height, looking along the direction TestMoon
            // returns.
            for (int moon = 0; moon < 2; moon++)
            {
                Vector3 toward;
                string moonName;
                if (!jet.TestMoon(moon, out toward, out moonName))
                {
                    Note("No distant moon " + moon);
                    continue;
                }
                Quaternion look = Quaternion.LookRotation(toward, Vector3.up);
                yield return PlaceRotated("19_moon_" + moon + "_" + Safe(moonName),
                    start + Vector3.up * (Plugin.PlanetHeight.Value + 1200f), look, moon == 0);
            }
            if (!JetFlight.Flying)
            {
                Note("Jet was lost during the climb.");
                Finish();
                yield break;
            }

            // Jump to another moon, only on the auto-test's own save.
            SelectableLevel target = AutoTest.OnTestSave ? JumpTarget() : null;
            if (!AutoTest.OnTestSave)
            {
                Note("Jump skipped: only tested on the auto-test's own save.");
            }
            else if (target == null)
            {
                Note("Jump skipped: not the host or no other moon.");
            }
            else
            {
                Note("Before jump: " + Clock());
                string refused = Jump.Instance.Request(target);
                if (refused != null)
                {
                    Note("Jump refused: " + refused);
                }
                else
                {
                    // Uses real-time waits and unscaledDeltaTime, so these timings are unaffected
                    // by Time.timeScale, which Clock reports before and after the jump.
                    yield return new WaitForSecondsRealtime(1f);
                    yield return Shot("24_jump_tunnel");
                    yield return new WaitForSecondsRealtime(3f);
                    yield return Shot("25_jump_tunnel_later");
                    waited = 0f;
                    // Waits at most 200 s of real time for the jump to end.
                    while (Jump.Active && waited < 200f)
                    {
                        waited += Time.unscaledDeltaTime;
                        yield return null;
                    }
                    // Adds the 1 s and 3 s waits that came before the loop. For example, 30 s in
                    // the loop is reported as 34 s.
                    Note("Jump took " + Mathf.RoundToInt(waited + 4f) + " s real time" + (Jump.Active ? " and did NOT finish" : ""));
                    Note("After jump: " + Clock());
                    yield return new WaitForSecondsRealtime(1.5f);
                    yield return Shot("26_arrived_cockpit");
                    jet.TestSetView(false);
                    yield return new WaitForSecondsRealtime(1.5f);
                    yield return Shot("27_arrived_chase");
                    // After arriving, the landing and later tests use the new moon's ground start
                    // and heading.
                    start = jet.GroundStart;
                    yaw = jet.Facing;
                }
            }
            if (!JetFlight.Flying)
            {
                Note("Jet was lost during the jump.");
                Finish();
                yield break;
            }

            yield return TreeTest(start);

            // Landing beside the ship, then walking back and boarding.
            Vector3 landAbove = start + yaw * Vector3.forward * 45f + yaw * Vector3.right * 20f + Vector3.up * 200f;
            RaycastHit hit;
            float ground = Physics.Raycast(landAbove, Vector3.down, out hit, 600f, MoonCompat.SolidMask(), QueryTriggerInteraction.Ignore)
                ? hit.point.y
                : start.y;
            jet.TestSetView(false);
            // Places the jet 24 m above that ground with the nose raised 3 degrees at speed 20. It
            // then waits two frames so the new pose is in effect before TestLand is called.
            jet.TestPose(new Vector3(landAbove.x, ground + 24f, landAbove.z), yaw * Quaternion.Euler(-3f, 0f, 0f), 20f);
            yield return null;
            yield return null;
            string landing = jet.TestLand();
            if (landing != null)
            {
                Note("Landing refused: " + landing);
            }
            else
            {
                yield return new WaitForSeconds(1.3f);
                yield return Shot("28_landing");
                waited = 0f;
                // Waits up to 6 s for the landing to finish, which clears JetFlight.Flying.
                while (JetFlight.Flying && waited < 6f)
                {
                    waited += Time.deltaTime;
                    yield return null;
                }
                yield return new WaitForSeconds(0.8f);
                PlayerControllerB walker = jet.Player;
                Transform parked = jet.ParkedTransform;
                if (walker != null && parked != null)
                {
                    // Turns the walking player flat toward the parked jet and tilts the view 10
                    // degrees down for the outside shot. A near-zero offset is skipped because
                    // LookRotation needs a non-zero direction.
                    Vector3 toJet = parked.position - walker.transform.position;
                    toJet.y = 0f;
                    if (toJet.sqrMagnitude > 0.01f)
                    {
                        walker.transform.rotation = Quaternion.LookRotation(toJet);
                    }
                    Look(walker, 10f);
                }
                yield return new WaitForSeconds(0.5f);
                yield return Shot("29_parked_from_outside");
                if (parked != null)
                {
                    // Casts down from 3 m above the parked jet's origin and ignores the jet's own
                    // colliders. The nearest other hit, minus the 3 m start offset and a further
                    // 1.1 m, is reported. For example, a hit at 5.6 m gives 1.5 m. If nothing is
                    // hit, the value stays at MaxValue and the report says no ground found.
                    float belly = float.MaxValue;
                    foreach (RaycastHit down in Physics.RaycastAll(parked.position + Vector3.up * 3f, Vector3.down, 40f, MoonCompat.SolidMask(), QueryTriggerInteraction.Ignore))
                    {
                        if (!down.collider.transform.IsChildOf(parked))
                        {
                            belly = Mathf.Min(belly, down.distance - 3f - 1.1f);
                        }
                    }
                    Note("Parked jet belly above ground: " + (belly < 1e6f ? belly.ToString("0.0") + " m" : "no ground found"));
                }
                Note("Parked: " + (parked != null) + ", distance "
                    + (walker == null || parked == null
                        ? "?"
                        : Mathf.RoundToInt(Vector3.Distance(walker.transform.position, parked.position)).ToString())
                    + " m");
                // Boarding is followed by TestControl again and up to 6 s for the new take-off.
                // Start and heading are then taken from the new ground start.
                jet.TestBoard();
                jet.TestControl = true;
                yield return new WaitForSeconds(1.5f);
                yield return Shot("30_boarded_takeoff");
                waited = 0f;
                while (jet.Launching && waited < 6f)
                {
                    waited += Time.deltaTime;
                    yield return null;
                }
                start = jet.GroundStart;
                yaw = jet.Facing;
            }
            if (!JetFlight.Flying)
            {
                Note("Jet was lost during landing.");
                Finish();
                yield break;
            }

            // Crash into the ground and come down by parachute.
            jet.TestSetView(false);
            // Dives the jet into the ground from 70 m with the nose 50 degrees down at speed 70.
            // If it is still flying after 6 s, the run ends.
            jet.TestPose(start + Vector3.up * 70f, yaw * Quaternion.Euler(50f, 0f, 0f), 70f);
            Note("Diving into the ground from 70 m.");
            waited = 0f;
            while (JetFlight.Flying && waited < 6f)
            {
                waited += Time.deltaTime;
                yield return null;
            }
            if (JetFlight.Flying)
            {
                Note("The jet did not crash within 6 s.");
                Finish();
                yield break;
            }
            // Keeps the pilot for the rest of Run, where it is also used for the shot-down health
            // readings.
            PlayerControllerB pilot = jet.Player;
            // Look takes a downward angle: 75 faces the crash below, -80 looks up at the canopy,
            // and 0 levels the view.
            Look(pilot, 75f);
            yield return new WaitForSeconds(0.25f);
            yield return Shot("20_crash_explosion");
            yield return new WaitForSeconds(1f);
            yield return Shot("21_crash_after");
            Look(pilot, -80f);
            yield return new WaitForSeconds(1.2f);
            yield return Shot("22_parachute");
            Look(pilot, 0f);
            waited = 0f;
            // Waits at most 40 s for the parachute descent to end before the landed shot.
            while (JetFlight.Parachuting && waited < 40f)
            {
                waited += Time.deltaTime;
                yield return null;
            }
            yield return new WaitForSeconds(1f);
            yield return Shot("23_landed");
            yield return new WaitForSeconds(1f);

            // Shot down by hits, then a steered parachute glide.
            problem = jet.Toggle();
            if (problem != null)
            {
                Note("Could not start a jet for the shot-down test: " + problem);
            }
            else
            {
                jet.TestControl = true;
                waited = 0f;
                while (jet.Launching && waited < 6f)
                {
                    waited += Time.deltaTime;
                    yield return null;
                }
                jet.TestSetView(false);
                jet.TestPose(start + Vector3.up * 260f, yaw, 60f);
                yield return new WaitForSeconds(0.5f);
                int healthBefore = pilot.health;
                // Applies half the configured shoot-down count first, using integer division, so
                // 10 gives 5 and 7 gives 3. The jet's health and flying state are read, then the
                // full configured count is applied on top.
                int hits = Plugin.JetHitsToShootDown.Value / 2;
                jet.TestHits(hits);
                yield return new WaitForSeconds(0.3f);
                Note("After " + hits + " hits: jet health " + jet.Health.ToString("0.00") + ", still flying " + JetFlight.Flying);
                yield return Shot("34_jet_damaged");
                jet.TestHits(Plugin.JetHitsToShootDown.Value);
                yield return new WaitForSeconds(0.4f);
                yield return Shot("35_shot_down");
                Note("Shot down: flying " + JetFlight.Flying + ", parachute " + JetFlight.Parachuting
                    + ", feed \"" + Dogfight.Instance.LastFeed + "\", player health " + healthBefore + " -> " + pilot.health);
                // Steers the parachute with TestChuteGlide 1. After 1.5 s to settle, the chute
                // position is sampled 2 s apart, and each difference is halved into m/s. For
                // example, a 10 m drop gives 5.0 m/s falling.
                jet.TestChuteGlide = 1;
                yield return new WaitForSeconds(1.5f);
                Vector3 chuteFrom = jet.ChutePosition;
                yield return new WaitForSeconds(2f);
                Vector3 chuteTo = jet.ChutePosition;
                Vector3 drift = chuteTo - chuteFrom;
                drift.y = 0f;
                Note("Parachute: falling " + ((chuteFrom.y - chuteTo.y) / 2f).ToString("0.0")
                    + " m/s, gliding " + (drift.magnitude / 2f).ToString("0.0") + " m/s");
                Look(pilot, -10f);
                yield return Shot("36_parachute_glide");
                waited = 0f;
                while (JetFlight.Parachuting && waited < 40f)
                {
                    waited += Time.deltaTime;
                    yield return null;
                }
                jet.TestChuteGlide = 0;
                // Adds the 3.5 s of fixed waits before the loop to estimate the total time down
                // from 260 m.
                Note("Down from 260 m in " + (waited + 3.5f).ToString("0") + " s, health " + pilot.health);
                yield return new WaitForSeconds(0.8f);
                yield return Shot("37_glide_landed");
            }

            // Each of these three tests starts a jet if needed, so they run in this order even
            // when an earlier one lost its jet.
            yield return BotFight(start, yaw);
            yield return SquadFight(start, yaw);
            yield return EjectTest(start, yaw);
            Finish();
        }

        /// <summary>
        /// Reuses a jet still flying after BotFight, otherwise starts a new one. It spawns five
        /// bots 280 m above the start and records cockpit performance with them present. For up to
        /// 75 s, Update chases them and a mid-fight screenshot is taken once after 20 s.
        /// </summary>
        private IEnumerator SquadFight(Vector3 start, Quaternion yaw)
        {
            JetFlight jet = JetFlight.Instance;
            yield return new WaitForSeconds(1f);
            if (!JetFlight.Flying)
            {
                string problem = jet.Toggle();
                if (problem != null)
                {
                    Note("Squad test: no jet: " + problem);
                    yield break;
                }
                jet.TestControl = true;
                float launch = 0f;
                while (jet.Launching && launch < 6f)
                {
                    launch += Time.deltaTime;
                    yield return null;
                }
            }
            jet.TestPose(start + Vector3.up * 280f, yaw, 45f);
            yield return null;
            // Spawn returns null on success, otherwise the reason it refused.
            string spawned = Bot.Instance.Spawn(5);
            if (spawned != null)
            {
                Note("Five bots would not spawn: " + spawned);
                yield break;
            }
            // The downed count below is derived as 5 minus AliveCount.
            Note("Code 148: " + Bot.Instance.AliveCount + " bots");
            Hold(0f);
            jet.TestSetView(true);
            yield return new WaitForSeconds(2.5f);
            yield return Shot("41_five_bots_cockpit");
            yield return Measure("cockpit view, 5 bots", 3f);
            jet.TestSetView(false);
            yield return new WaitForSeconds(1f);
            yield return Shot("42_edge_markers");
            float healthBefore = jet.Health;
            holdLevel = false;
            chasingBot = true;
            int hitsBefore = Dogfight.Instance.HitsLanded;
            float waited = 0f;
            bool mid = false;
            while (waited < 75f && JetFlight.Flying && Bot.Instance.Alive)
            {
                waited += Time.deltaTime;
                if (!mid && waited > 20f)
                {
                    mid = true;
                    yield return Shot("43_squad_fight");
                }
                yield return null;
            }
            chasingBot = false;
            // Only clears the chase inputs when a jet still exists to receive them.
            if (JetFlight.Flying)
            {
                jet.TestFire = false;
                jet.TestTurn = Vector2.zero;
                jet.TestRoll = 0f;
            }
            Note("Squad fight " + waited.ToString("0") + " s: " + (5 - Bot.Instance.AliveCount) + " of " + 5 + " bots down, "
                + (Dogfight.Instance.HitsLanded - hitsBefore) + " hits landed, bots hit you " + Bot.Instance.HitsOnYou + " times, jet "
                + (JetFlight.Flying ? "health " + healthBefore.ToString("0.00") + " -> " + jet.Health.ToString("0.00") : "SHOT DOWN"));
            yield return new WaitForSeconds(0.5f);
            yield return Shot("44_squad_end");
            Bot.Instance.Despawn(false);
        }

        /// <summary>
        /// Counts rendered frames over the given seconds of unscaled time, so fps is frames divided
        /// by elapsed time; for example, 180 frames in 3.0 s reads 60 fps. The divisor is floored
        /// at 0.01 s. It also reports Perf's breakdown for those frames and how many generation-0
        /// garbage collections happened meanwhile.
        /// </summary>
        private IEnumerator Measure(string name, float seconds)
        {
            Perf.Reset();
            int frames = 0;
            float time = 0f;
            int collections = GC.CollectionCount(0);
            while (time < seconds)
            {
                yield return null;
                frames++;
                time += Time.unscaledDeltaTime;
            }
            Note("Perf " + name + ": " + (frames / Mathf.Max(0.01f, time)).ToString("0") + " fps, " + Perf.Report(frames)
                + ", " + (GC.CollectionCount(0) - collections) + " garbage collections");
        }

        /// <summary>
        /// Runs in two phases. For up to 12 s the jet flies level at 0 pitch while a single bot
        /// attacks, and the first time the bot comes within 300 m a screenshot is taken. If the jet
        /// survives, Update chases the bot for up to 40 s and the hits landed are counted.
        /// </summary>
        private IEnumerator BotFight(Vector3 start, Quaternion yaw)
        {
            JetFlight jet = JetFlight.Instance;
            yield return new WaitForSeconds(1f);
            string problem = jet.Toggle();
            if (problem != null)
            {
                Note("Bot test: no jet: " + problem);
                yield break;
            }
            jet.TestControl = true;
            float waited = 0f;
            while (jet.Launching && waited < 6f)
            {
                waited += Time.deltaTime;
                yield return null;
            }
            jet.TestSetView(false);
            jet.TestPose(start + Vector3.up * 250f, yaw, 45f);
            yield return null;
            problem = Bot.Instance.Spawn();
            if (problem != null)
            {
                Note("Bot would not spawn: " + problem);
                yield break;
            }
            Hold(0f);
            float healthBefore = jet.Health;
            waited = 0f;
            bool shot = false;
            while (waited < 12f && JetFlight.Flying && Bot.Instance.Alive)
            {
                waited += Time.deltaTime;
                if (!shot && Vector3.Distance(Bot.Instance.Position, jet.JetTransform.position) < 300f)
                {
                    shot = true;
                    yield return Shot("38_bot_attacking");
                }
                yield return null;
            }
            Note("Bot attack, 12 s flying straight: " + Bot.Instance.HitsOnYou + " hits on you, jet health "
                + healthBefore.ToString("0.00") + " -> " + jet.Health.ToString("0.00") + ", still flying " + JetFlight.Flying);
            // A jet shot down in the first phase skips the chase, but the bot is still despawned.
            if (!JetFlight.Flying)
            {
                Bot.Instance.Despawn(false);
                yield break;
            }
            holdLevel = false;
            chasingBot = true;
            int hitsBefore = Dogfight.Instance.HitsLanded;
            waited = 0f;
            bool shotChase = false;
            while (waited < 40f && JetFlight.Flying && Bot.Instance.Alive)
            {
                waited += Time.deltaTime;
                // The chase screenshot is taken the first time Update opens fire, which only
                // happens once the bot is within 5 degrees of the nose and closer than 700 m.
                if (!shotChase && jet.TestFire)
                {
                    shotChase = true;
                    yield return Shot("39_chasing_bot");
                }
                yield return null;
            }
            chasingBot = false;
            jet.TestFire = false;
            jet.TestTurn = Vector2.zero;
            jet.TestRoll = 0f;
            yield return new WaitForSeconds(0.3f);
            yield return Shot("40_bot_down");
            Note("Bot " + (Bot.Instance.Alive ? "still flying" : "down") + " after " + waited.ToString("0") + " s of chasing, "
                + (Dogfight.Instance.HitsLanded - hitsBefore) + " hits (needs " + Plugin.BotHitsToShootDown.Value + "), feed \""
                + Dogfight.Instance.LastFeed + "\", your jet health " + jet.Health.ToString("0.00") + ", hits on you " + Bot.Instance.HitsOnYou);
            Bot.Instance.Despawn(false);
        }

        /// <summary>
        /// Needs a flying jet and a RemoteJets instance. It places a dummy jet 170 m ahead, facing
        /// back toward the player but moving in the same direction at the player's speed, so the
        /// gap stays roughly constant. It fires for 3 s, then keeps firing until the dummy's health
        /// reaches zero or 45 s pass, logging each empty magazine and reload along the way.
        /// </summary>
        private IEnumerator SpaceFight(Vector3 start, Quaternion yaw)
        {
            JetFlight jet = JetFlight.Instance;
            if (!JetFlight.Flying || RemoteJets.Instance == null)
            {
                yield break;
            }
            holdLevel = false;
            jet.TestSetView(false);
            jet.TestPose(start + Vector3.up * (Plugin.SpaceHeight.Value + 300f), yaw, Plugin.MinSpeed.Value);
            yield return null;
            Transform me = jet.JetTransform;
            Vector3 ahead = me.forward;
            RemoteJets.Instance.SpawnDummy(me.position + ahead * 170f, Quaternion.LookRotation(-ahead), ahead * jet.Speed);
            RemoteJets.Instance.SetDummyFiring(true);
            Hold(0f);
            int before = Dogfight.Instance.HitsLanded;
            yield return new WaitForSeconds(1.2f);
            yield return Shot("31_dogfight_target");
            jet.TestFire = true;
            yield return new WaitForSeconds(3f);
            yield return Shot("32_dogfight_hits");
            Note("Dogfight: " + (Dogfight.Instance.HitsLanded - before) + " hits in 3 s, target health "
                + RemoteJets.Instance.DummyHealth.ToString("0.00"));

            float waited = 0f;
            // Starts at 3 because the guns have already fired for the first 3 s. It only grows
            // while the guns are not reloading, and resets after each reload.
            float firedFor = 3f;
            float emptyAt = -1f;
            float reloadStart = -1f;
            int reloads = 0;
            while (RemoteJets.Instance.DummyHealth > 0f && waited < 45f)
            {
                waited += Time.deltaTime;
                if (!jet.Reloading)
                {
                    firedFor += Time.deltaTime;
                }
                // A reload start is logged once, when Reloading first turns true. A cockpit
                // screenshot is taken only on the first reload.
                if (jet.Reloading && reloadStart < 0f)
                {
                    reloadStart = waited;
                    if (emptyAt < 0f)
                    {
                        emptyAt = firedFor;
                    }
                    Note("Guns empty after " + firedFor.ToString("0.0") + " s of fire (ammo " + jet.Ammo + "), reloading");
                    if (reloads == 0)
                    {
                        jet.TestSetView(true);
                        yield return Shot("33a_reloading_cockpit");
                        jet.TestSetView(false);
                    }
                }
                // When Reloading turns false again, the reload's duration is logged and the
                // counters reset for the next magazine.
                if (!jet.Reloading && reloadStart >= 0f)
                {
                    Note("Reloaded after " + (waited - reloadStart).ToString("0.0") + " s, ammo " + jet.Ammo);
                    reloadStart = -1f;
                    firedFor = 0f;
                    reloads++;
                }
                yield return null;
            }
            yield return new WaitForSeconds(0.3f);
            yield return Shot("33_target_down");
            jet.TestFire = false;
            holdLevel = false;
            Note("Target " + (RemoteJets.Instance.DummyHealth <= 0f ? "shot down" : "NOT shot down") + " after "
                + (Dogfight.Instance.HitsLanded - before) + " hits (needs " + Plugin.JetHitsToShootDown.Value + "), feed \""
                + Dogfight.Instance.LastFeed + "\"");
            RemoteJets.Instance.RemoveDummy();
        }

        /// <summary>
        /// Waits for any parachute still falling from the previous test, then starts a jet if none
        /// is flying. It ejects at 220 m and speed 70, points the player at the wreck for a smoke
        /// screenshot, looks up at the chute, and times the descent for up to 60 s.
        /// </summary>
        private IEnumerator EjectTest(Vector3 start, Quaternion yaw)
        {
            JetFlight jet = JetFlight.Instance;
            yield return new WaitForSeconds(1f);
            while (JetFlight.Parachuting)
            {
                yield return null;
            }
            if (!JetFlight.Flying)
            {
                string problem = jet.Toggle();
                if (problem != null)
                {
                    Note("Eject test: no jet: " + problem);
                    yield break;
                }
                jet.TestControl = true;
                float launch = 0f;
                while (jet.Launching && launch < 7f)
                {
                    launch += Time.deltaTime;
                    yield return null;
                }
            }
            jet.TestPose(start + Vector3.up * 220f, yaw, 70f);
            yield return new WaitForSeconds(0.5f);
            jet.TestEject();
            yield return new WaitForSeconds(1.6f);
            PlayerControllerB player = jet.Player;
            // A zero WreckPosition is treated as no wreck, and the view is left alone.
            if (player != null && jet.WreckPosition != Vector3.zero)
            {
                Vector3 toWreck = jet.WreckPosition - player.transform.position;
                Vector3 flat = new Vector3(toWreck.x, 0f, toWreck.z);
                if (flat.sqrMagnitude > 0.01f)
                {
                    player.transform.rotation = Quaternion.LookRotation(flat);
                }
                // The pitch is the angle below the horizon toward the wreck, clamped to -60..80
                // degrees. For example, a wreck 100 m below and 100 m away horizontally gives
                // atan2(100, 100), which is 45 degrees down.
                Look(player, Mathf.Clamp(Mathf.Atan2(-toWreck.y, flat.magnitude) * Mathf.Rad2Deg, -60f, 80f));
            }
            yield return new WaitForSeconds(0.3f);
            yield return Shot("45_wreck_smoke");
            Look(player, -70f);
            yield return new WaitForSeconds(0.8f);
            yield return Shot("46_parachute_model");
            Look(player, 0f);
            float fell = 0f;
            while (JetFlight.Parachuting && fell < 60f)
            {
                fell += Time.deltaTime;
                yield return null;
            }
            yield return new WaitForSeconds(0.25f);
            yield return Shot("47_chute_landing");
            yield return new WaitForSeconds(1.2f);
            yield return Shot("48_chute_collapsed");
            Note("Eject: down from 220 m in " + fell.ToString("0") + " s, health " + (player != null ? player.health : 0));
        }

        /// <summary>
        /// Gathers colliders within 600 m on the tree layer, including triggers, and keeps those
        /// Trees.IsTree accepts. It blasts the nearest one at its bounds centre, then after 0.6 s
        /// reports how many trees the jet counts as broken.
        /// </summary>
        private IEnumerator TreeTest(Vector3 around)
        {
            JetFlight jet = JetFlight.Instance;
            Collider[] near = Physics.OverlapSphere(around, 600f, 1 << Trees.Layer, QueryTriggerInteraction.Collide);
            List<Collider> trees = new List<Collider>();
            foreach (Collider candidate in near)
            {
                if (Trees.IsTree(candidate))
                {
                    trees.Add(candidate);
                }
            }
            Note("Trees near the ship: " + trees.Count + " (of " + near.Length + " on the tree layer)");
            // Without trees, or without a jet to call TestBlast on, only the count is reported.
            if (trees.Count == 0 || !JetFlight.Flying)
            {
                yield break;
            }
            Collider nearest = trees[0];
            foreach (Collider tree in trees)
            {
                if ((tree.transform.position - around).sqrMagnitude < (nearest.transform.position - around).sqrMagnitude)
                {
                    nearest = tree;
                }
            }
            GameObject target = nearest.gameObject;
            string label = target.name + " (" + nearest.bounds.size.y.ToString("0") + " m tall)";
            int brokenBefore = jet.TreesBroken;
            jet.TestBlast(nearest.bounds.center);
            yield return new WaitForSeconds(0.6f);
            // Unity's overloaded null comparison is true once the GameObject is destroyed, so
            // "gone" shows whether the tree object was removed.
            Note("Tree " + label + ": broken " + (jet.TreesBroken - brokenBefore) + ", gone " + (target == null));
        }

        /// <summary>
        /// Waits for the end of the frame so the capture shows the fully rendered frame. A capture
        /// failure is noted rather than stopping the run. The jet's Describe text is logged under
        /// the same name, then two frames pass before the caller continues.
        /// </summary>
        private IEnumerator Shot(string name)
        {
            yield return new WaitForEndOfFrame();
            string path = Path.Combine(folder, name + ".png");
            try
            {
                ScreenCapture.CaptureScreenshot(path);
            }
            catch (Exception ex)
            {
                Note("Screenshot " + name + " failed: " + ex.Message);
            }
            Note(name + ": " + JetFlight.Instance.Describe());
            yield return null;
            yield return null;
        }

        /// <summary>
        /// Returns null unless this client is the host and a level list exists.
        /// </summary>
        private static SelectableLevel JumpTarget()
        {
            StartOfRound round = StartOfRound.Instance;
            if (!Net.IsHost || round == null || round.levels == null)
            {
                return null;
            }
            bool hidden, locked;
            string[] preferred = { "Vow", "March", "Adamance" };
            // Preferred names are tried in list order and matched as substrings. The fallback
            // takes the first other moon with planetHasTime. Locked or hidden moons are never
            // chosen.
            foreach (string name in preferred)
            {
                foreach (SelectableLevel level in round.levels)
                {
                    if (level != null && level != round.currentLevel && level.PlanetName != null && level.PlanetName.Contains(name))
                    {
                        MoonCompat.State(level, out hidden, out locked);
                        if (!hidden && !locked)
                        {
                            return level;
                        }
                    }
                }
            }
            foreach (SelectableLevel level in round.levels)
            {
                if (level != null && level != round.currentLevel && level.planetHasTime)
                {
                    MoonCompat.State(level, out hidden, out locked);
                    if (!hidden && !locked)
                    {
                        return level;
                    }
                }
            }
            return null;
        }

        /// <summary>
        /// Returns a one-line status of the current moon, global time, deadline, landing state and
        /// time scale, or "?" when either singleton is missing.
        /// </summary>
        private static string Clock()
        {
            StartOfRound round = StartOfRound.Instance;
            TimeOfDay time = TimeOfDay.Instance;
            if (round == null || time == null)
            {
                return "?";
            }
            return "moon " + (round.currentLevel != null ? round.currentLevel.PlanetName : "?")
                + ", time " + time.globalTime.ToString("0.0")
                + ", deadline " + time.timeUntilDeadline.ToString("0.0") + " (" + time.daysUntilDeadline + " days)"
                + ", landed " + round.shipHasLanded + ", time scale " + Time.timeScale;
        }

        /// <summary>
        /// Positions relative to the start point. Pitch is negated into the Euler rotation, so a
        /// positive value raises the nose: 55 becomes Euler(-55), which looks upward.
        /// </summary>
        private IEnumerator Place(string name, Vector3 start, Quaternion yaw, float height, float pitch, bool cockpit)
        {
            return PlaceRotated(name, start + Vector3.up * height, yaw * Quaternion.Euler(-pitch, 0f, 0f), cockpit);
        }

        /// <summary>
        /// Does nothing when no jet is flying. Otherwise it stops the hold and any manual inputs so
        /// the pose isn't disturbed, sets the view, teleports the jet at minimum speed, and gives
        /// it 1.8 s before the screenshot.
        /// </summary>
        private IEnumerator PlaceRotated(string name, Vector3 position, Quaternion rotation, bool cockpit)
        {
            JetFlight jet = JetFlight.Instance;
            if (!JetFlight.Flying)
            {
                yield break;
            }
            holdLevel = false;
            jet.TestTurn = Vector2.zero;
            jet.TestRoll = 0f;
            jet.TestSetView(cockpit);
            jet.TestPose(position, rotation, Plugin.MinSpeed.Value);
            yield return new WaitForSeconds(1.8f);
            yield return Shot(name);
        }

        /// <summary>
        /// Turns on pitch holding in Update. It stays on until a step clears holdLevel or Finish
        /// runs.
        /// </summary>
        private void Hold(float pitch)
        {
            holdLevel = true;
            holdPitch = pitch;
        }

        /// <summary>
        /// Runs every frame, but only acts while a test is running and a jet is flying.
        /// </summary>
        private void Update()
        {
            if (Running && chasingBot && JetFlight.Flying && Bot.Instance.Alive)
            {
                // Steer the nose onto the bot and fire once it is in the sights.
                JetFlight jet = JetFlight.Instance;
                Transform body = jet.JetTransform;
                Vector3 toBot = Bot.Instance.Position - body.position;
                // Converts the bot's direction into the jet's local frame, so the yaw and pitch
                // errors are angles off the nose. For example, a bot 45 degrees to the right gives
                // yawError 45; multiplied by 4 that is 180, which clamps to 150.
                Vector3 local = body.InverseTransformDirection(toBot.normalized);
                float yawError = Mathf.Atan2(local.x, local.z) * Mathf.Rad2Deg;
                float pitchError = Mathf.Atan2(local.y, local.z) * Mathf.Rad2Deg;
                jet.TestTurn = new Vector2(Mathf.Clamp(yawError * 4f, -150f, 150f), Mathf.Clamp(-pitchError * 4f, -150f, 150f));
                // Counter-rolls in proportion to the current roll, reaching full input at 25
                // degrees. For example, a roll of 10 gives 0.4.
                jet.TestRoll = Mathf.Clamp(jet.Roll / 25f, -1f, 1f);
                // Full throttle beyond 250 m, neutral when closer.
                jet.TestThrottle = toBot.magnitude > 250f ? 1 : 0;
                jet.TestFire = Vector3.Angle(body.forward, toBot) < 5f && toBot.magnitude < 700f;
                return;
            }
            if (!Running || !holdLevel || !JetFlight.Flying)
            {
                return;
            }
            JetFlight held = JetFlight.Instance;
            // Pitch correction is 2.5 times the error, clamped to ±60. For example, pitch 15
            // against a hold of 5 gives 25, and pitch 40 gives 87.5, which clamps to 60.
            held.TestTurn = new Vector2(0f, Mathf.Clamp((held.Pitch - holdPitch) * 2.5f, -60f, 60f));
            held.TestRoll = Mathf.Clamp(held.Roll / 25f, -1f, 1f);
        }

        /// <summary>
        /// Ignores a null player. Otherwise it sets the player's cameraUp field by reflection,
        /// whether that field is public or not, and applies the same angle directly to the camera
        /// container. Positive values look down.
        /// </summary>
        private static void Look(PlayerControllerB player, float down)
        {
            if (player == null)
            {
                return;
            }
            FieldInfo field = typeof(PlayerControllerB).GetField("cameraUp", BindingFlags.Instance | BindingFlags.Public | BindingFlags.NonPublic);
            if (field != null)
            {
                field.SetValue(player, down);
            }
            if (player.cameraContainerTransform != null)
            {
                player.cameraContainerTransform.localEulerAngles = new Vector3(down, 0f, 0f);
            }
        }

        /// <summary>
        /// Ignores warnings and plain logs.
        /// </summary>
        private void Caught(string message, string stack, LogType type)
        {
            if (type != LogType.Error && type != LogType.Exception && type != LogType.Assert)
            {
                return;
            }
            errors++;
            // After 40 errors only the counter keeps growing, so a flood of errors cannot bloat
            // the report.
            if (errors > 40)
            {
                return;
            }
            report.AppendLine("  [" + type + "] " + message);
            if (!string.IsNullOrEmpty(stack))
            {
                // Indents every line of the stack trace under its message and drops trailing
                // whitespace.
                report.AppendLine("    " + stack.Replace("\n", "\n    ").TrimEnd());
            }
        }

        /// <summary>
        /// Prefixes each line with the seconds since startup, to one decimal place. Each line goes
        /// both into the report and to the plugin log.
        /// </summary>
        private void Note(string text)
        {
            string line = "[" + Time.realtimeSinceStartup.ToString("0.0") + "] " + text;
            report.AppendLine(line);
            Plugin.Log.LogInfo("Self-test " + line);
        }

        /// <summary>
        /// Zeroes every test input and the hold so no steering carries over, detaches the error
        /// hook, and writes the report. A failed write is only logged. It then shows the done
        /// banner and clears Running.
        /// </summary>
        private void Finish()
        {
            JetFlight jet = JetFlight.Instance;
            jet.TestControl = false;
            jet.TestFire = false;
            jet.TestThrottle = 0;
            jet.TestTurn = Vector2.zero;
            jet.TestRoll = 0f;
            holdLevel = false;
            Application.logMessageReceived -= Caught;
            Note("Done. Errors logged by the game meanwhile: " + errors);
            try
            {
                File.WriteAllText(Path.Combine(folder, "report.txt"), report.ToString());
            }
            catch (Exception ex)
            {
                Plugin.Log.LogError("Self-test report failed: " + ex.Message);
            }
            banner = "SELF-TEST DONE";
            Running = false;
            StartCoroutine(ClearBanner());
        }

        /// <summary>
        /// Only hides the banner if no new run has started during the 5 s wait; a new run sets its
        /// own banner text.
        /// </summary>
        private IEnumerator ClearBanner()
        {
            yield return new WaitForSeconds(5f);
            if (!Running)
            {
                banner = null;
            }
        }

        /// <summary>
        /// Replaces every character that is not a letter or digit with an underscore, and treats
        /// null as empty. For example, "Moon-7 X" becomes "Moon_7_X".
        /// </summary>
        private static string Safe(string text)
        {
            StringBuilder safe = new StringBuilder();
            foreach (char c in text ?? "")
            {
                safe.Append(char.IsLetterOrDigit(c) ? c : '_');
            }
            return safe.ToString();
        }

        /// <summary>
        /// Draws only during repaint events and only while a banner is set.
        /// </summary>
        private void OnGUI()
        {
            if (banner == null || Event.current.type != EventType.Repaint)
            {
                return;
            }
            if (style == null)
            {
                style = Pixel.Label();
                style.fontStyle = FontStyle.Bold;
                style.alignment = TextAnchor.UpperRight;
                style.normal.textColor = new Color(1f, 0.8f, 0.2f);
            }
            // Scales the font with screen height, 20 at 1080 pixels, but never below 12. At 540
            // pixels the scaled size would be 10, so 12 is used.
            style.fontSize = Mathf.Max(12, (int)(20f * Screen.height / 1080f));
            Pixel.Label(new Rect(0f, 10f, Screen.width - 20f, 40f), banner, style);
        }
    }
}
