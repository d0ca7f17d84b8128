/*
 * Keeps a shown copy of each jet following its latest reported state, every frame. Jets enter the
 * shared jets dictionary through Apply or SpawnDummy, keyed by client id. Update eases each one
 * toward its target and drives its flames, muzzle flashes, gun sound and tracers. It also switches
 * shadows by distance and hides the pilot's body while they fly. Stale jets are collected during
 * the loop and removed after it, because Remove changes the dictionary. Tracers are pooled:
 * ShootTracer takes a hidden capsule from freeTracers or builds one, and UpdateTracers moves live
 * ones and returns expired ones.
 */
using System.Collections.Generic;
using GameNetcodeStuff;
using UnityEngine;
using UnityEngine.Rendering;

namespace JetCheatMod
{
    // The remote jets themselves and how they are drawn and shown.
    internal sealed partial class RemoteJets : MonoBehaviour
    {
        /// <summary>
        /// Position and Rotation are what is drawn; Target and TargetRotation are the latest
        /// reported pose, eased toward each frame. Hidden records only the renderers this code
        /// switched off. Shadows starts true, so a jet first seen nearby skips the renderer lookup.
        /// </summary>
        private sealed class Remote
        {
            public ulong Client;
            public JetModel Model;
            public Vector3 Position;
            public Vector3 Target;
            public Quaternion Rotation;
            public Quaternion TargetRotation;
            public bool Boost;
            public bool Firing;
            public bool Parked;
            public float LastSeen;
            public PlayerControllerB Player;
            public Vector3 Velocity;
            public Vector3 LastTarget;
            public float LastTargetTime;
            public float FireTimer;
            public int NextGun;
            public bool Dummy;
            public bool Driven;
            public string Label;
            public int HitsToDown;
            public float FlashTime;
            public Renderer[] Parts;
            public AudioSource GunLoop;
            public bool GunLoopTried;
            public float HitFlash;
            public readonly List<Renderer> Hidden = new List<Renderer>();
            public float Health = 1f;
            public bool Shadows = true;
        }

        /// <summary>
        /// Life counts down in scaled seconds; at zero the Shape goes back to the pool.
        /// </summary>
        private sealed class Tracer
        {
            public GameObject Shape;
            public Vector3 Position;
            public Vector3 Velocity;
            public float Life;
        }

        // The dummy: a jet with no player behind it, that can take hits and be shot down.
        internal void SpawnDummy(Vector3 position, Quaternion rotation, Vector3 velocity)
        {
            SpawnDummy(position, rotation, velocity, DummyId);
        }

        /// <summary>
        /// A jet already under this id is removed first, so a respawn replaces it and its old model
        /// is destroyed.
        /// </summary>
        private void SpawnDummy(Vector3 position, Quaternion rotation, Vector3 velocity, ulong id)
        {
            Remote existing;
            if (jets.TryGetValue(id, out existing)) Remove(existing);

            var remote = new Remote { Client = id, Dummy = true, Model = JetModel.Build(false) };
            remote.Model.SetView(false);
            DontDestroyOnLoad(remote.Model.Root);
            // Target equals Position, so the new jet appears in place instead of gliding in.
            remote.Position = remote.Target = position;
            remote.Rotation = remote.TargetRotation = rotation;
            remote.Velocity = velocity;
            // Stamped now, so the two-second timeout does not drop it on the first Update.
            remote.LastSeen = Time.unscaledTime;
            jets[id] = remote;
        }

        internal void RemoveDummy()
        {
            Remote remote;
            if (jets.TryGetValue(DummyId, out remote)) Remove(remote);
        }

        internal float DummyHealth
        {
            // -1 means no dummy. A present dummy's health stays above 1e-4, since ShowHit removes
            // it at or below that.
            get { Remote remote; return jets.TryGetValue(DummyId, out remote) ? remote.Health : -1f; }
        }

        internal void SetDummyFiring(bool firing)
        {
            Remote remote;
            if (jets.TryGetValue(DummyId, out remote)) remote.Firing = firing;
        }

        private void Update()
        {
            long t = Perf.Now;
            UpdateTimed();
            Perf.Add(Perf.Remote, t);
        }

        private void UpdateTimed()
        {
            // Smoothing and flashes use unscaled time. Tracers, dummy drift and the fire timer use
            // scaled time, so they pause at a time scale of 0 while smoothing goes on.
            float dt = Time.unscaledDeltaTime;
            UpdateTracers(Time.deltaTime);

            if (jets.Count == 0) return;

            var net = GameNetworkManager.Instance;
            PlayerControllerB local = net != null ? net.localPlayerController : null;

            // Allocated only when something expires; removing inside the foreach would break the
            // enumeration.
            List<Remote> gone = null;
            // With no camera the eye falls back to the world origin, and shadow distance is
            // measured from there.
            Vector3 eye = local != null && local.gameplayCamera != null
                ? local.gameplayCamera.transform.position : Vector3.zero;
            foreach (Remote remote in jets.Values)
            {
                // A dummy nobody drives flies on along its own velocity, and stays alive
                // while it does rather than timing out; driven ones are moved by their
                // own calls.
                if (remote.Dummy && !remote.Driven && remote.Model.Root != null)
                {
                    // At 50 m/s and a 0.02 s frame, the target moves 1 m per frame. Refreshing
                    // LastSeen keeps the timeout from ever dropping it.
                    remote.Target += remote.Velocity * Time.deltaTime;
                    remote.LastSeen = Time.unscaledTime;
                }
                remote.HitFlash -= dt;

                // A jet silent for more than Timeout unscaled seconds, or whose model was
                // destroyed elsewhere, is collected here.
                if (Time.unscaledTime - remote.LastSeen > Timeout || remote.Model.Root == null)
                {
                    (gone ?? (gone = new List<Remote>())).Add(remote);
                    continue;
                }

                // Too far behind to follow smoothly: jump straight to the target.
                if (Vector3.Distance(remote.Position, remote.Target) > 300f)
                    remote.Position = remote.Target;

                // Smoothing toward the target that does not depend on the frame rate.
                float smooth = 1f - Mathf.Exp(-12f * dt);
                // At 60 fps, dt is about 0.0167, so smooth is about 0.18 and the gap shrinks by
                // 18% per frame. At 30 fps it is about 0.33, which matches two 60 fps frames (0.82
                // squared is about 0.67).
                remote.Position = Vector3.Lerp(remote.Position, remote.Target, smooth);
                remote.Rotation = Quaternion.Slerp(remote.Rotation, remote.TargetRotation, smooth);

                Transform root = remote.Model.Root.transform;
                root.SetPositionAndRotation(remote.Position, remote.Rotation);
                // Runs after the move, so the distance is taken from this frame's position.
                FarShadows(remote, eye);

                // The gun sound loops while a jet that is not driven here is firing.
                if (!remote.Driven)
                {
                    // GunLoopTried makes Effects.GunLoop run once per jet, even if it gives back
                    // nothing. A parked jet's loop is silenced even while Firing is set.
                    if (!remote.GunLoopTried)
                    {
                        remote.GunLoopTried = true;
                        remote.GunLoop = Effects.GunLoop(remote.Model.Root, true);
                    }
                    Effects.SetGunLoop(remote.GunLoop, remote.Firing && !remote.Parked,
                                       Plugin.Volume.Value * 0.6f);
                }

                // The flames flicker, and burn longer under boost.
                float flameLength = (remote.Boost ? 2.2f : 1.3f)
                    * (1f + Mathf.Sin(Time.unscaledTime * 47f) * 0.08f);
                // Under boost the length swings between about 2.02 and 2.38 (2.2 plus or minus
                // 8%), with a brighter second value.
                remote.Model.SetFlames(!remote.Parked, flameLength, remote.Boost ? 1.1f : 0.9f);

                // The muzzles flash in turn while the gun is firing; a driven jet flashes
                // for each shot it was told of.
                bool shots = remote.Firing && (int)(Time.unscaledTime * 28f) % 2 == 0;
                // For driven jets, Firing is ignored for flashes. Each FlashGuns call lights one
                // flash for 0.045 s.
                remote.FlashTime -= dt;
                if (remote.Driven) shots = remote.FlashTime > 0f;
                // The chosen index is always 0 or 1. Driven jets follow NextGun; others alternate
                // at 14 Hz while shots blinks at 28 Hz.
                for (int i = 0; i < remote.Model.MuzzleFlashes.Length; i++)
                    remote.Model.MuzzleFlashes[i].SetActive(
                        shots && i == (remote.Driven ? remote.NextGun % 2 : (int)(Time.unscaledTime * 14f) % 2));

                // Tracers at the gun's rate while the jet is firing.
                if (remote.Firing && !remote.Parked && remote.Model.Muzzles.Length > 0)
                {
                    // A frame that spans two shot intervals sends out two tracers. Resetting the
                    // timer to 0 when not firing makes the next burst fire at once.
                    remote.FireTimer -= Time.deltaTime;
                    while (remote.FireTimer <= 0f)
                    {
                        remote.FireTimer += 1f / JetFlight.GunRate;

                        // Muzzles take turns through NextGun. The shot inherits the jet's own
                        // velocity on top of GunSpeed.
                        Transform muzzle = remote.Model.Muzzles[remote.NextGun % remote.Model.Muzzles.Length];
                        remote.NextGun++;
                        ShootTracer(muzzle.position, root.forward * JetFlight.GunSpeed + remote.Velocity);
                    }
                }
                else remote.FireTimer = 0f;

                // The pilot's body is hidden while they fly and shown again once parked.
                if (remote.Parked) ShowPilot(remote);
                else HidePilot(remote);
            }

            // Removed only after the loop, since Remove edits the dictionary being walked.
            if (gone != null)
                foreach (Remote remote in gone) Remove(remote);
        }

        // Jets past ShadowDistance stop casting shadows.
        private static void FarShadows(Remote remote, Vector3 eye)
        {
            // Squared, as it is checked for every jet, every frame.
            bool near = (remote.Position - eye).sqrMagnitude < ShadowDistance * ShadowDistance;
            // Renderers are touched only when the jet crosses the 150 m line, not every frame.
            if (near == remote.Shadows) return;

            remote.Shadows = near;
            if (remote.Parts == null)
                remote.Parts = remote.Model.Root.GetComponentsInChildren<Renderer>(true);
            var mode = near ? ShadowCastingMode.On : ShadowCastingMode.Off;
            foreach (Renderer part in remote.Parts)
                if (part != null) part.shadowCastingMode = mode;
        }

        // A shot from any gun that is not this client's.
        internal void ShootTracer(Vector3 from, Vector3 velocity)
        {
            // The parent object and glow material are made on the first shot and outlive scene
            // loads.
            if (tracerRoot == null)
            {
                tracerRoot = new GameObject("JetCheat remote tracers");
                DontDestroyOnLoad(tracerRoot);
                tracerMaterial = Gfx.Glow(new Color(1f, 0.45f, 0.25f), 12f);
            }

            GameObject shape;
            // A pooled capsule keeps its parent, scale and material from when it was built.
            if (freeTracers.Count > 0) shape = freeTracers.Pop();
            else
            {
                shape = GameObject.CreatePrimitive(PrimitiveType.Capsule);
                // Removed immediately, so the tracer has no collider even within this frame.
                DestroyImmediate(shape.GetComponent<Collider>());
                shape.transform.SetParent(tracerRoot.transform, false);
                // Stretched along local z, which LookRotation points along the velocity.
                shape.transform.localScale = new Vector3(0.12f, 0.12f, 5f);
                var renderer = shape.GetComponent<Renderer>();
                renderer.sharedMaterial = tracerMaterial;
                renderer.shadowCastingMode = ShadowCastingMode.Off;
            }

            shape.SetActive(true);
            var t = new Tracer { Shape = shape, Position = from, Velocity = velocity, Life = 2.2f };
            tracers.Add(t);
        }

        private void UpdateTracers(float dt)
        {
            // Walked backward, so RemoveAt does not skip the next tracer.
            for (int i = tracers.Count - 1; i >= 0; i--)
            {
                Tracer t = tracers[i];
                t.Life -= dt;
                // A shape destroyed elsewhere is dropped and not pooled.
                if (t.Life <= 0f || t.Shape == null)
                {
                    if (t.Shape != null) { t.Shape.SetActive(false); freeTracers.Push(t.Shape); }
                    tracers.RemoveAt(i); continue;
                }
                t.Position += t.Velocity * dt;
                t.Shape.transform.SetPositionAndRotation(t.Position, Quaternion.LookRotation(t.Velocity));
            }
        }

        private static void HidePilot(Remote remote)
        {
            // Dummies and bots have no player body to hide.
            if (remote.Dummy) return;

            // The lookup repeats each frame until a match is found, then it is cached. If several
            // match, the last one wins.
            if (remote.Player == null)
            {
                StartOfRound round = StartOfRound.Instance;
                if (round == null || round.allPlayerScripts == null) return;

                // Found by the client id the channel delivered, not by name: two players
                // can share a name.
                foreach (PlayerControllerB player in round.allPlayerScripts)
                    if (player != null && player.isPlayerControlled && player.actualClientId == remote.Client)
                        remote.Player = player;
                if (remote.Player == null) return;
            }

            foreach (Renderer renderer in new Renderer[]
            {
                remote.Player.thisPlayerModel,
                remote.Player.thisPlayerModelLOD1,
                remote.Player.thisPlayerModelLOD2,
            })
            {
                // Renderers already off are skipped and not recorded, so ShowPilot never turns on
                // one it did not turn off.
                if (renderer == null || !renderer.enabled) continue;
                renderer.enabled = false;
                if (!remote.Hidden.Contains(renderer)) remote.Hidden.Add(renderer);
            }

            // The name tag goes with the body.
            if (remote.Player.usernameBillboard != null
                && remote.Player.usernameBillboard.gameObject.activeSelf)
                remote.Player.usernameBillboard.gameObject.SetActive(false);
        }

        private static void ShowPilot(Remote remote)
        {
            // With nothing hidden it returns early, and the billboard is left as it is.
            if (remote.Hidden.Count == 0) return;
            foreach (Renderer renderer in remote.Hidden)
                if (renderer != null) renderer.enabled = true;
            remote.Hidden.Clear();

            if (remote.Player != null && remote.Player.usernameBillboard != null)
                remote.Player.usernameBillboard.gameObject.SetActive(true);
        }

        /// <summary>
        /// Changes jets, so callers must not be enumerating the dictionary when they call it.
        /// </summary>
        private void Remove(Remote remote)
        {
            // The pilot's body is given back.
            foreach (Renderer renderer in remote.Hidden)
                if (renderer != null) renderer.enabled = true;

            // The billboard is the game's own: left switched off, it would be gone for good.
            if (remote.Player != null && remote.Player.usernameBillboard != null)
                remote.Player.usernameBillboard.gameObject.SetActive(true);

            if (remote.Model != null) remote.Model.Destroy();
            // Keyed by Client, the same id used when the jet was added.
            jets.Remove(remote.Client);
            Plugin.Log.LogInfo("Player " + remote.Client + " left their jet.");
        }
    }
}
