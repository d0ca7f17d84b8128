// The flight issue's jobs, each driven through keys, mouse and frames on the landed moon: take-off,
// flying, guns, crash, eject and parachute, landing, parking and boarding, the cockpit and the
// walkie-talkie; then the rules they rest on.
using System;
using System.Linq;
using GameNetcodeStuff;
using UnityEngine;
using UnityEngine.InputSystem;
using Xunit;

namespace JetCheatMod.Tests
{
    /// <summary>
    /// xUnit makes a new instance for every test and disposes it afterwards, so Dispose runs after
    /// each test here; each test itself begins through Start or TakeOff, which reset the game.
    /// </summary>
    public sealed class FlightTests : IDisposable
    {
        private static JetFlight Jet
        {
            get { return JetFlight.Instance; }
        }

        [Fact]
        public void TakeOffSpoolsClimbsRollsAndLevels()
        {
            // Cockpit view, so the checks on the hidden HUD and player model cover the
            // first-person case.
            Start(true);
            Vector3 from = Game.Player.transform.position;
            int logged = Game.Log.Length;
            Game.Code("123");
            // Start of the whole launch, which must last 4.5 to 4.7 s.
            float begun = Time.time;
            Assert.Contains("Jet launched.", Game.Log.Substring(logged));
            Assert.True(JetFlight.Flying && Jet.Launching);
            Assert.True(HUDManager.Instance.hudHidden);
            Assert.False(Game.Player.thisPlayerModel.enabled || Game.Player.thisPlayerModelArms.enabled);
            Assert.Equal(new[] { "JetAfterburner", "JetEngine", "JetWind" }, Jet.GetComponentsInChildren<AudioSource>(true)
                .Where(s => s.isPlaying).Select(s => s.clip.name).OrderBy(n => n));

            Engine.Wait(1f);
            Assert.True(Game.Shows("ENGINE START"));
            Assert.Equal(0f, Jet.Speed);
            // In the first second the engine spools up: no speed, and the jet stays within 2 m of
            // the player's spot.
            Assert.True(Vector3.Distance(Jet.JetTransform.position, from) < 2f);

            Engine.Wait(1.2f);
            // By 2.2 s it has climbed over 5 m, its nose is above 45° and it has rolled past 20°.
            Assert.True(Jet.JetTransform.position.y - from.y > 5f && Jet.Pitch > 45f && Mathf.Abs(Jet.Roll) > 20f);

            Assert.True(Engine.RunUntil(() => !Jet.Launching, 3f));
            Assert.InRange(Time.time - begun, 4.5f, 4.7f);
            // The launch ends flying at 65 or more.
            Assert.True(JetFlight.Flying && Jet.Speed >= 65f);
            Engine.Frame();
            // One frame later the nose holds near 14° and the wings are level.
            Assert.InRange(Jet.Pitch, 13f, 15f);
            Assert.InRange(Jet.Roll, -1f, 1f);
            Assert.Matches(@"^height \d+ m, speed \d+, .* view cockpit", Jet.Describe());
        }

        [Fact]
        public void LaunchIsRefusedWithTheCodesReasons()
        {
            Start();
            PlayerControllerB player = Game.Player;
            // Climbing a ladder counts as busy.
            player.isClimbingLadder = true;
            Game.Code("123");
            Assert.True(Game.Shows("BUSY - TRY AGAIN"));
            player.isClimbingLadder = false;
            player.isPlayerDead = true;
            // Toggle returns the refusal text itself.
            Assert.Equal("YOU ARE DEAD", Jet.Toggle());
            player.isPlayerDead = false;
            GameNetworkManager.Instance.localPlayerController = null;
            // Without a local player controller the answer is NOT IN A GAME; the controller is put
            // straight back.
            Assert.Equal("NOT IN A GAME", Jet.Toggle());
            GameNetworkManager.Instance.localPlayerController = player;
            Assert.False(JetFlight.Flying);
        }

        [Fact]
        public void MouseKeysAndViewFlyTheJetWhileThePlayerIsHeld()
        {
            TakeOff();
            Quaternion body = Game.Player.transform.rotation;
            // Kept to prove that flying never turns or crouches the held player's body.
            bool crouching = Game.Player.isCrouching;

            // Yaw gives the heading in degrees 60 frames after a 20-pixel sideways move, positive
            // to the right.
            float right = Yaw(20f, 0.12f);
            Assert.True(right > 1f);
            // Halving the sensitivity must halve the turn, within 0.45 to 0.55 of it.
            Assert.InRange(Yaw(20f, 0.06f) / right, 0.45f, 0.55f);
            // Pitch is positive nose up, as in the take-off climb, so by default moving the mouse
            // up raises the nose and InvertMouse lowers it.
            Assert.True(PitchAfter(15f, false) > 1f && PitchAfter(15f, true) < -1f);

            // Posed level again before each roll so both checks start from 0; A rolls negative, D
            // positive.
            Pose(new Vector3(0f, 300f, 0f), Quaternion.identity, 78f);
            Hold(Key.A, 0.5f);
            Assert.True(Jet.Roll < -20f);
            Pose(new Vector3(0f, 300f, 0f), Quaternion.identity, 78f);
            Hold(Key.D, 0.5f);
            Assert.True(Jet.Roll > 20f);

            Hold(Key.W, 1.2f);
            // 1.2 s of W reaches MaxSpeed exactly, and 3.5 s of S reaches MinSpeed exactly, so the
            // speed is held at both bounds.
            Assert.Equal(Plugin.MaxSpeed.Value, Jet.Speed);
            Hold(Key.S, 3.5f);
            Assert.Equal(Plugin.MinSpeed.Value, Jet.Speed);

            Game.Press(Key.E);
            Assert.True(Jet.FirstPerson);
            // E toggles the view; C and Space pressed in between must not reach the player, whose
            // crouch and body rotation stay as they were.
            Game.Press(Key.C, Key.Space);
            Game.Press(Key.E);
            Assert.False(Jet.FirstPerson);
            Assert.Equal(crouching, Game.Player.isCrouching);
            Assert.Equal(body, Game.Player.transform.rotation);
        }

        [Fact]
        public void GunsFireFourteenASecondFromASeventyRoundBelt()
        {
            TakeOff();
            // 400 m up with the nose 30° above level and slow, so the bullets hit nothing.
            Pose(new Vector3(0f, 400f, 0f), Quaternion.Euler(-30f, 0f, 0f), 15f);
            Mouse.current.SetButton(1, true);
            Engine.Wait(1f);
            // Fourteen rounds a second from 70 leave 56 after one second, allowing two rounds of
            // frame timing.
            Assert.InRange(Jet.Ammo, 54, 56);
            // The belt is empty at 70 / 14 = 5 s, within the 4.5 s still allowed.
            Assert.True(Engine.RunUntil(() => Jet.Reloading, 4.5f));
            Assert.Equal(0, Jet.Ammo);
            Assert.True(Game.Shows("RELOADING"));
            Engine.Frame();
            // A frame into the reload the guns have stopped although the button is still held.
            Assert.False(Jet.Firing);
            Mouse.current.SetButton(1, false);
            float reload = Time.time;
            Assert.True(Engine.RunUntil(() => !Jet.Reloading, 5.5f));
            // Timed from just after the reload began, it lasts about 5 s.
            Assert.InRange(Time.time - reload, 4.9f, 5.05f);
            Assert.Equal(JetFlight.Magazine, Jet.Ammo);
        }

        [Fact]
        public void BulletsBurstHurtEnemiesAndBreakTrees()
        {
            TakeOff(true);
            EnemyAI enemy = Enemy(new Vector3(400f, 0f, -400f));
            int explosions = Explosions();
            Aim(new Vector3(400f, 1f, -400f));
            Fire(1.2f);
            // After 1.2 s of fire the enemy is dead and at least one more Explosion particle
            // system exists.
            Assert.True(enemy.isEnemyDead && Explosions() > explosions);

            GameObject tree = Tree(new Vector3(-400f, 0f, -400f));
            int broken = Jet.TreesBroken;
            Aim(new Vector3(-400f, 5f, -400f));
            Fire(0.5f);
            // The tree's object is destroyed (Unity's == gives true for it) and counted once.
            Assert.True(tree == null && Jet.TreesBroken == broken + 1);
        }

        [Fact]
        public void CrashingExplodesAndOpensAParachuteAboveTheSite()
        {
            TakeOff();
            int explosions = Explosions();
            // 12 m up, nose 60° down at 60 m/s: the ground is reached within the second allowed.
            Pose(new Vector3(300f, 12f, -300f), Quaternion.Euler(60f, 0f, 0f), 60f);
            Assert.True(Game.WaitForLog("Jet crashed.", 1f));
            Assert.True(JetFlight.Parachuting && !JetFlight.Flying && Explosions() > explosions);
            Vector3 chute = Game.Player.transform.position;
            // The chute opens above the crash: x within 10 m and z within 20 m, the wider band
            // along z, the way the jet was heading.
            Assert.True(chute.y > 12f && Mathf.Abs(chute.x - 300f) < 10f && Mathf.Abs(chute.z + 300f) < 20f);
        }

        [Fact]
        public void EjectLeavesASmokingWreckAndTheChuteSteersDownUnhurt()
        {
            TakeOff();
            Pose(new Vector3(500f, 120f, 500f), Quaternion.identity, 60f);
            // J with K opens the menu; its EJECT button is found among the drawn labels and
            // clicked at its centre.
            Game.Press(Key.J, Key.K);
            var eject = GUI.Drawn.First(drawn => drawn.text == "EJECT").rect;
            GUI.QueueClick(eject.center.x, eject.center.y);
            Engine.Frame();
            Assert.True(JetFlight.Parachuting && !JetFlight.Flying);
            Assert.False(HUDManager.Instance.hudHidden || !Game.Player.thisPlayerModel.enabled);
            float wreck = Jet.WreckPosition.y;
            Engine.Wait(1.5f);
            // The empty jet keeps falling: over 5 m in 1.5 s.
            Assert.True(Jet.WreckPosition.y < wreck - 5f);
            // A JetFx renderer within 30 m of the wreck is its smoke.
            Assert.Contains(UnityEngine.Object.FindObjectsOfType<Renderer>(),
                r => r.name == "JetFx" && Vector3.Distance(r.transform.position, Jet.WreckPosition) < 30f);

            Vector3 before = Game.Player.transform.position;
            Hold(Key.S, 1f);
            Vector3 slow = Game.Player.transform.position;
            Hold(Key.W, 1f);
            Vector3 fast = Game.Player.transform.position;
            // S slows the descent and W speeds it: the drop with S must be under 0.7 of the drop
            // with W.
            Assert.True(before.y - slow.y < (slow.y - fast.y) * 0.7f);
            Vector3 ahead = fast - slow;
            Hold(Key.D, 1.5f);
            Vector3 turned = Game.Player.transform.position - fast;
            // D turns the glide to the right: the signed angle about up from the heading flown
            // under W must pass 20°.
            Assert.True(Vector3.SignedAngle(new Vector3(ahead.x, 0f, ahead.z), new Vector3(turned.x, 0f, turned.z), Vector3.up) > 20f);

            Keyboard.current.Set(Key.W, true);
            Assert.True(Game.WaitForLog("Parachute landing at ", 30f));
            Keyboard.current.Set(Key.W, false);
            // The landing line gives the downward speed to one decimal.
            Assert.Matches(@"Parachute landing at \d+\.\d m/s down\.", Game.Log);
            Engine.Wait(1f);
            Assert.False(JetFlight.Parachuting);
            // A steered landing leaves the player unhurt.
            Assert.Equal(100, Game.Player.health);
        }

        [Fact]
        public void NewJetsFromTheChuteAndTheLandingDipGiveTheCameraBackAndEndTheOldWreck()
        {
            Start();
            Camera camera = Game.Player.gameplayCamera;
            float far = camera.farClipPlane;
            // Kept to prove that the last reset gives both back.
            Vector3 eye = camera.transform.localPosition;
            // Out over the cloud sea, whose sky stretches the chute's far plane, and in again from the chute.
            Assert.True(Game.TakeOff(5f));
            Pose(new Vector3(500f, 700f, 500f), Quaternion.identity, 60f);
            GameObject first = Jet.JetTransform.gameObject;
            // TestEject ejects without going through the menu.
            Jet.TestEject();
            Engine.Frames(2);
            Assert.True(JetFlight.Parachuting && camera.farClipPlane > far);
            Assert.True(Game.TakeOff(5f));
            // Out again while the first wreck still falls, which ends it.
            Pose(new Vector3(300f, 40f, 300f), Quaternion.identity, 30f);
            Jet.TestEject();
            Engine.Frames(2);
            // Unity's == gives true once the first jet's object has been destroyed.
            Assert.True(first == null);
            // In again within the landing dip, then out.
            Assert.True(Game.WaitForLog("Parachute landing at ", 30f));
            Assert.True(Game.TakeOff(5f));
            Jet.TestReset();
            Engine.Wait(1f);
            // A second after the reset the far plane and the eye's position match the values
            // before any flight.
            Assert.Equal(far, camera.farClipPlane);
            Assert.Equal(eye, camera.transform.localPosition);
        }

        [Fact]
        public void LowAndSlowLandsParksAndBoardsAgain()
        {
            TakeOff();
            // 20 m up at 30 m/s is low and slow enough for the prompt;
            // LandingNeedsLowSlowAndGround shows that 45 m or 50 m/s is not.
            Pose(new Vector3(300f, 20f, 300f), Quaternion.identity, 30f);
            Assert.True(Game.Shows("[R] LAND"));
            Game.Press(Key.R);
            Assert.True(Jet.Landing);
            Assert.True(Game.WaitForLog("Jet parked.", 3f));
            Transform parked = Jet.ParkedTransform;
            Assert.False(JetFlight.Flying);
            // The parked jet sits 1 to 1.2 m up, with the player set down within 9 m of it.
            Assert.InRange(parked.position.y, 1f, 1.2f);
            Assert.True(Vector3.Distance(Game.Player.transform.position, parked.position) < 9f);
            Engine.Wait(2f);
            Assert.Equal(100, Game.Player.health);
            // Two seconds on the player is unhurt and the parked jet is still the same object.
            Assert.Same(parked, Jet.ParkedTransform);
            Assert.True(Game.Shows("[E] BOARD JET"));

            Hold(Key.S, 2.5f);
            // 2.5 s backwards takes the player past 9 m, where the prompt goes and E does nothing.
            Assert.True(Vector3.Distance(Game.Player.transform.position, parked.position) > 9f);
            Assert.False(Game.Shows("[E] BOARD JET"));
            Game.Press(Key.E);
            Assert.False(JetFlight.Flying);
            Hold(Key.W, 2.5f);
            Assert.True(Game.Shows("[E] BOARD JET"));
            Game.Press(Key.E);
            Assert.True(JetFlight.Flying && Jet.Launching);
            // Boarding flies the parked jet's own transform rather than a new one.
            Assert.Same(parked, Jet.JetTransform);
            Assert.True(Engine.RunUntil(() => !Jet.Launching, 5f));
            Assert.True(Jet.JetTransform.position.y > 50f);
        }

        [Fact]
        public void CockpitScreensFollowTheFlightAndTheControlsMove()
        {
            TakeOff(true);
            EnemyAI enemy = Enemy(new Vector3(600f, 0f, -500f));
            Pose(new Vector3(600f, 150f, -600f), Quaternion.identity, 60f);
            // The three screens are the 256-wide textures on the jet's materials; the test takes
            // their order as fixed, index 1 changing with throttle, height and heading, 0 over
            // time after a turn, and 2 with firing.
            Texture2D[] screens = Jet.JetTransform.GetComponentsInChildren<Renderer>(true)
                .Select(r => r.sharedMaterial != null ? r.sharedMaterial.mainTexture as Texture2D : null)
                .Where(t => t != null && t.width == 256).ToArray();
            Assert.Equal(3, screens.Length);
            Transform stick = Part("Stick"), throttle = Part("Throttle");

            Color32[][] was = Pixels(screens);
            Hold(Key.W, 0.5f);
            // W changes screen 1 and tilts the throttle lever forward by 20 to 40°.
            Assert.True(Changed(was, screens, 1) && throttle.localEulerAngles.x > 20f && throttle.localEulerAngles.x < 40f);
            was = Pixels(screens);
            Pose(new Vector3(600f, 180f, -600f), Quaternion.identity, Jet.Speed);
            Assert.True(Changed(was, screens, 1));
            was = Pixels(screens);
            Pose(new Vector3(600f, 180f, -600f), Quaternion.Euler(0f, 40f, 0f), Jet.Speed);
            Assert.True(Changed(was, screens, 1));
            Engine.Wait(0.5f);
            Assert.True(Changed(was, screens, 0));
            was = Pixels(screens);
            Fire(0.2f);
            Assert.True(Changed(was, screens, 2));

            Hold(Key.S, 0.5f);
            // S tilts it back: localEulerAngles wraps negative angles, so -40° reads as 320°.
            Assert.True(throttle.localEulerAngles.x > 320f);
            Quaternion level = stick.localRotation;
            Keyboard.current.Set(Key.A, true);
            // A roll key and a mouse pitch together move the stick over 5° from where it sat.
            Mouse.current.SetDelta(new Vector2(0f, 10f));
            Engine.Frames(5);
            Keyboard.current.Set(Key.A, false);
            Assert.True(Quaternion.Angle(level, stick.localRotation) > 5f);

            Game.Press(Key.E);
            was = Pixels(screens);
            Hold(Key.W, 0.5f);
            // In the chase view the screens stop being drawn, so W no longer changes screen 1.
            Assert.False(Changed(was, screens, 1));
            UnityEngine.Object.Destroy(enemy.gameObject);
        }

        [Fact]
        public void WalkieTalkieTalksWhileFlyingAndGivesTheFlagsBack()
        {
            Start();
            PlayerControllerB player = Game.Player;
            int logged = Game.Log.Length;
            // On foot F does nothing for the walkie-talkie: no log line, and both flags stay off.
            Hold(Key.F, 0.3f);
            Assert.DoesNotContain("Walkie-talkie: talking.", Game.Log.Substring(logged));
            Assert.False(player.speakingToWalkieTalkie || player.holdingWalkieTalkie);

            TakeOff();
            Keyboard.current.Set(Key.F, true);
            // In flight holding F starts talking within 0.2 s with both flags set; letting go
            // clears the speaking flag.
            Assert.True(Game.WaitForLog("Walkie-talkie: talking.", 0.2f));
            Assert.True(player.speakingToWalkieTalkie && player.holdingWalkieTalkie);
            Keyboard.current.Set(Key.F, false);
            Assert.True(Game.WaitForLog("Walkie-talkie: stopped talking.", 0.2f));
            Assert.False(player.speakingToWalkieTalkie);

            // 123 while flying bails out; under the chute both flags have been given back.
            Game.Code("123");
            Engine.Frames(2);
            Assert.True(JetFlight.Parachuting);
            Assert.False(player.speakingToWalkieTalkie || player.holdingWalkieTalkie);
        }

        [Fact]
        public void LandingNeedsLowSlowAndGround()
        {
            TakeOff();
            // 45 m is too high to land.
            Pose(new Vector3(300f, 45f, 300f), Quaternion.identity, 30f);
            Assert.False(Game.Shows("[R] LAND"));
            Game.Press(Key.R);
            Assert.False(Jet.Landing);
            // 50 m/s is too fast.
            Pose(new Vector3(300f, 20f, 300f), Quaternion.identity, 50f);
            Game.Press(Key.R);
            Assert.False(Jet.Landing);
            // 60 km out there is no ground below, and R is refused with that reason.
            Pose(new Vector3(60000f, 20f, 0f), Quaternion.identity, 30f);
            Game.Press(Key.R);
            Assert.False(Jet.Landing);
            Assert.True(Game.Shows("NO GROUND BELOW"));
        }

        [Fact]
        public void BlastsObeyTheSettingsForPlayersEnemiesAndTrees()
        {
            TakeOff();
            // A player on foot in a free slot, hit before a frame lets the game take it back.
            PlayerControllerB other = StartOfRound.Instance.allPlayerScripts
                .First(p => !p.isPlayerControlled && !RemoteJets.Instance.IsPiloting(p.actualClientId));
            Vector3 away = other.transform.position;
            other.isPlayerControlled = true;
            other.TeleportPlayer(new Vector3(-500f, 0f, 500f));
            EnemyAI enemy = Enemy(new Vector3(-500f, 0f, 503f));
            // The enemy and the tree stand 3 m from the player, and each blast hits 1 m up, 1 m
            // from the player.
            GameObject tree = Tree(new Vector3(-503f, 0f, 500f));
            int hp = enemy.enemyHP, broken = Jet.TreesBroken;
            try
            {
                Plugin.GunsHurtEnemies.Value = Plugin.BulletsBreakTrees.Value = false;
                Plugin.PlayerShotsToKill.Value = 0;
                Jet.TestBlast(new Vector3(-500f, 1f, 501f));
                // With every setting off a blast harms nothing.
                Assert.True(other.health == 100 && enemy.enemyHP == hp && Jet.TreesBroken == broken);

                Plugin.GunsHurtEnemies.Value = Plugin.BulletsBreakTrees.Value = true;
                Plugin.PlayerShotsToKill.Value = 3;
                Jet.TestBlast(new Vector3(-500f, 1f, 501f));
                // With 3 shots to kill one blast leaves 66 of 100, the enemy loses 1 HP and the
                // tree counter rises by one.
                Assert.True(other.health == 66 && enemy.enemyHP == hp - 1 && Jet.TreesBroken == broken + 1);
                Jet.TestBlast(new Vector3(-500f, 1f, 501f));
                Jet.TestBlast(new Vector3(-500f, 1f, 501f));
                // The third blast kills.
                Assert.True(other.isPlayerDead);
                Engine.Frame();
                // Unity destroys an object only at the end of the frame, so a frame passes before
                // the tree is checked, although it was counted at once.
                Assert.True(tree == null);
            }
            finally
            {
                Plugin.GunsHurtEnemies.Value = Plugin.BulletsBreakTrees.Value = true;
                // The settings are set to true and 50 rather than to saved values.
                Plugin.PlayerShotsToKill.Value = 50;
                UnityEngine.Object.Destroy(enemy.gameObject);
                other.Revive();
                other.isPlayerControlled = false;
                // Revived, the slot given back and the player returned to where it was.
                other.TeleportPlayer(away);
            }
        }

        [Fact]
        public void AnIdleTriggerTopsTheBeltUp()
        {
            TakeOff();
            Pose(new Vector3(0f, 400f, 0f), Quaternion.Euler(-30f, 0f, 0f), 15f);
            // 0.3 s at fourteen a second fires about 4 to 7 rounds, leaving 63 to 66.
            Fire(0.3f);
            int left = Jet.Ammo;
            Assert.InRange(left, 63, 66);
            Engine.Wait(0.25f);
            // Fire already waits 0.3 s after letting go, so the belt must be unchanged 0.55 s
            // after the trigger and full by 1.05 s, with no reload.
            Assert.Equal(left, Jet.Ammo);
            Engine.Wait(0.5f);
            Assert.Equal(JetFlight.Magazine, Jet.Ammo);
            Assert.False(Jet.Reloading);
        }

        // ------------------------------------------------------------------ helpers

        /// <summary>Each test leaves the mod's default view behind it.</summary>
        public void Dispose()
        {
            Jet.TestSetView(true);
        }

        /// <summary>On foot by the ship; the next flight in the cockpit view or, with no screens
        /// to draw, the quicker chase view.</summary>
        private static void Start(bool cockpit = false)
        {
            Game.Reset();
            // The tests need the ship landed on a moon.
            Assert.True(Game.Landed);
            Jet.TestSetView(cockpit);
            // The keyboard and mouse fly it, not the console.
            Jet.TestControl = Jet.TestFire = false;
            Jet.TestThrottle = Jet.TestChuteGlide = 0;
        }

        private static void TakeOff(bool cockpit = false)
        {
            Start(cockpit);
            // The take-off must finish within 5 s.
            Assert.True(Game.TakeOff(5f));
        }

        private static void Pose(Vector3 position, Quaternion rotation, float speed)
        {
            Jet.TestPose(position, rotation, speed);
            // Two frames let the jet fly from the new pose before anything is checked.
            Engine.Frames(2);
        }

        private static void Hold(Key key, float seconds)
        {
            Keyboard.current.Set(key, true);
            Engine.Wait(seconds);
            Keyboard.current.Set(key, false);
            // One frame after release so the key-up is seen.
            Engine.Frame();
        }

        private static void Fire(float seconds)
        {
            Mouse.current.SetButton(1, true);
            Engine.Wait(seconds);
            Mouse.current.SetButton(1, false);
            // 0.3 s after release so bullets in flight land before any check.
            Engine.Wait(0.3f);
        }

        /// <summary>Points the nose at a spot 60 m away along the ground and 25 m up.</summary>
        private static void Aim(Vector3 target)
        {
            // The jet sits 25 m above and 60 m behind along -z, looking down at about atan(25 /
            // 60) = 22.6°.
            Vector3 from = target + new Vector3(0f, 25f, -60f);
            Pose(from, Quaternion.LookRotation(target - from), 15f);
        }

        /// <summary>How far one frame's sideways mouse move turns the jet, at this sensitivity.</summary>
        private static float Yaw(float dx, float sensitivity)
        {
            float kept = Plugin.MouseSensitivity.Value;
            Plugin.MouseSensitivity.Value = sensitivity;
            Pose(new Vector3(0f, 300f, 0f), Quaternion.identity, 78f);
            // The mouse moves once and the heading is read 60 frames later; the sensitivity is put
            // back first.
            Mouse.current.SetDelta(new Vector2(dx, 0f));
            Engine.Frames(60);
            Plugin.MouseSensitivity.Value = kept;
            Vector3 forward = Jet.JetTransform.forward;
            // Atan2 of x over z gives 0 along +z and positive angles to the right.
            return Mathf.Atan2(forward.x, forward.z) * Mathf.Rad2Deg;
        }

        private static float PitchAfter(float dy, bool invert)
        {
            Plugin.InvertMouse.Value = invert;
            Pose(new Vector3(0f, 300f, 0f), Quaternion.identity, 78f);
            Mouse.current.SetDelta(new Vector2(0f, dy));
            Engine.Frames(60);
            Plugin.InvertMouse.Value = false;
            return Jet.Pitch;
        }

        private static EnemyAI Enemy(Vector3 at)
        {
            // Made from the first outside enemy type of the current moon.
            GameObject prefab = StartOfRound.Instance.currentLevel.OutsideEnemies[0].enemyType.enemyPrefab;
            return UnityEngine.Object.Instantiate(prefab, at, Quaternion.identity).GetComponent<EnemyAI>();
        }

        /// <summary>A tall narrow trunk on the trees' layer.</summary>
        private static GameObject Tree(Vector3 at)
        {
            GameObject tree = new GameObject("test tree");
            // On the trees' layer; the capsule is 10 m tall, centred 5 m up, so it spans 0 to 10 m
            // above its base.
            tree.layer = Trees.Layer;
            tree.transform.position = at;
            CapsuleCollider trunk = tree.AddComponent<CapsuleCollider>();
            trunk.height = 10f;
            trunk.center = new Vector3(0f, 5f, 0f);
            return tree;
        }

        private static int Explosions()
        {
            // Particle systems named Explosion that exist now, so a rise means a new blast.
            return UnityEngine.Object.FindObjectsOfType<ParticleSystem>().Count(p => p.name.StartsWith("Explosion"));
        }

        private static Transform Part(string name)
        {
            return Jet.JetTransform.GetComponentsInChildren<Transform>(true).First(t => t.name == name);
        }

        private static Color32[][] Pixels(Texture2D[] screens)
        {
            return screens.Select(t => t.GetPixels32()).ToArray();
        }

        private static bool Changed(Color32[][] was, Texture2D[] screens, int index)
        {
            // Compares the screen's pixels now with the snapshot taken earlier.
            return !screens[index].GetPixels32().SequenceEqual(was[index]);
        }
    }
}
