using System;
using System.Collections;
using System.Collections.Generic;
using GameNetcodeStuff;
using Unity.Netcode;
using UnityEngine;

namespace JetCheatMod
{
    // A jump to another moon. The host has the ship flown there the game's own way (leave, change
    // level, land) while every flying jet waits in the warp, then brings the jets out over the new
    // moon side by side. Clients follow the host's messages.
    internal sealed class Jump : MonoBehaviour
    {
        // Real seconds each stage of the trip may take before the jump is given up.
        private const float LeaveTimeout = 60f;
        private const float TravelTimeout = 45f;
        private const float LandTimeout = 60f;
        // A client waits this long for its own ship after the host says it has landed.
        private const float FollowTimeout = 10f;
        // The jets come out this high over the ship, at least this far over anything below them,
        // and this far apart sideways.
        private const float ArriveHeight = 120f;
        private const float Clearance = 60f;
        private const float SlotSpacing = 40f;

        internal static Jump Instance;
        internal static bool Active;
        // What stage the jump is in, for the warp screen.
        internal static string Status;

        private string target;
        private int homeSlot;
        private bool hostLanded;
        private float waited;
        private bool reached;

        private void Awake()
        {
            Instance = this;
        }

        private static PlayerControllerB Me()
        {
            GameNetworkManager network = GameNetworkManager.Instance;
            return network != null ? network.localPlayerController : null;
        }

        /// <summary>Null when this player may jump to the level now, else why not.</summary>
        internal static string Blocked(SelectableLevel level)
        {
            if (Active)
            {
                return "JUMP UNDER WAY";
            }
            StartOfRound round = StartOfRound.Instance;
            if (round == null || Me() == null || !Net.Connected)
            {
                return "NOT IN A GAME";
            }
            if (!Net.IsHost)
            {
                return "HOST ONLY";
            }
            if (level == null)
            {
                return "NO MOON THERE";
            }
            if (level == round.currentLevel)
            {
                return "ALREADY HERE";
            }
            bool hidden, locked;
            MoonCompat.State(level, out hidden, out locked);
            if (locked)
            {
                return "MOON LOCKED";
            }
            if (hidden)
            {
                return "NO ROUTE THERE";
            }
            if (round.inShipPhase || !round.shipHasLanded)
            {
                return "LAND ON A MOON FIRST";
            }
            if (round.shipIsLeaving || round.travellingToNewLevel || round.newGameIsLoading)
            {
                return "SHIP IS BUSY";
            }
            if (UnityEngine.Object.FindObjectOfType<Terminal>() == null)
            {
                return "NO TERMINAL";
            }
            return null;
        }

        /// <summary>Starts the jump on the host; null when it started, else why not.</summary>
        internal string Request(SelectableLevel level)
        {
            string blocked = Blocked(level);
            if (blocked != null)
            {
                return blocked;
            }
            Active = true;
            target = level.PlanetName;
            Status = "SHIP LEAVING THE MOON";
            Dictionary<ulong, int> slots = Slots();
            if (JetFlight.Instance != null)
            {
                JetFlight.Instance.BeginWarp(target);
            }
            if (Net.Instance != null)
            {
                Net.Instance.SendJump(Net.JumpStart, target, slots);
            }
            Plugin.Log.LogInfo("Jump to " + target + " started.");
            StartCoroutine(Trip(level, slots));
            return null;
        }

        // Everyone connected gets a slot of their own, so no client reads the 0 a missing entry
        // gives. The flying jets take the first ones, the host's own first of all.
        private static Dictionary<ulong, int> Slots()
        {
            Dictionary<ulong, int> slots = new Dictionary<ulong, int>();
            NetworkManager network = NetworkManager.Singleton;
            ulong me = network.LocalClientId;
            if (JetFlight.Flying)
            {
                slots[me] = 0;
            }
            foreach (ulong client in network.ConnectedClientsIds)
            {
                if (client != me && RemoteJets.Instance != null && RemoteJets.Instance.IsPiloting(client))
                {
                    slots[client] = slots.Count;
                }
            }
            foreach (ulong client in network.ConnectedClientsIds)
            {
                if (!slots.ContainsKey(client))
                {
                    slots[client] = slots.Count;
                }
            }
            return slots;
        }

        // The host's side: each stage waits for the game to get there, or gives up the jump.
        private IEnumerator Trip(SelectableLevel level, Dictionary<ulong, int> slots)
        {
            StartOfRound round = StartOfRound.Instance;
            string failed = null;
            if (!round.inShipPhase)
            {
                PlayerControllerB me = Me();
                if (me == null || !Call(() => round.EndGameServerRpc((int)me.playerClientId)))
                {
                    failed = "THE SHIP COULD NOT LEAVE";
                }
                else
                {
                    yield return StartCoroutine(Until(() => round.inShipPhase && !round.shipIsLeaving, LeaveTimeout));
                    failed = reached ? null : "THE SHIP DID NOT LEAVE";
                }
            }

            if (failed == null)
            {
                Status = "SHIP ON ITS WAY";
                // The route costs nothing: the credits stay as they are.
                Terminal terminal = UnityEngine.Object.FindObjectOfType<Terminal>();
                if (terminal == null || !Call(() => round.ChangeLevelServerRpc(level.levelID, terminal.groupCredits)))
                {
                    failed = "NO ROUTE";
                }
                else
                {
                    yield return StartCoroutine(Until(() => !round.travellingToNewLevel && round.currentLevel == level, TravelTimeout));
                    failed = reached ? null : "THE SHIP DID NOT GET THERE";
                }
            }

            if (failed == null)
            {
                Status = "SHIP LANDING";
                if (!Call(() => round.StartGameServerRpc()))
                {
                    failed = "THE SHIP COULD NOT LAND";
                }
                else
                {
                    yield return StartCoroutine(Until(() => round.shipHasLanded, LandTimeout));
                    failed = reached ? null : "THE SHIP DID NOT LAND";
                }
            }

            if (failed != null)
            {
                Plugin.Log.LogWarning("Jump to " + target + " stopped: " + failed);
                if (JetFlight.Instance != null)
                {
                    JetFlight.Instance.CancelWarp();
                }
                if (Net.Instance != null)
                {
                    Net.Instance.SendJump(Net.JumpCancel, target, null);
                }
                Done();
                yield break;
            }

            int slot;
            slots.TryGetValue(Net.LocalId, out slot);
            Arrive(slot);
            if (Net.Instance != null)
            {
                Net.Instance.SendJump(Net.JumpEnd, target, slots);
            }
            Plugin.Log.LogInfo("Jump to " + target + " done.");
            Done();
        }

        // Frames until done, the time is up, or the game is gone; reached says which.
        private IEnumerator Until(Func<bool> done, float seconds)
        {
            reached = false;
            for (float spent = 0f; ; spent += Time.unscaledDeltaTime)
            {
                if (StartOfRound.Instance == null || !Net.IsHost)
                {
                    yield break;
                }
                if (done())
                {
                    reached = true;
                    yield break;
                }
                if (spent >= seconds)
                {
                    yield break;
                }
                yield return null;
            }
        }

        private static bool Call(Action rpc)
        {
            try
            {
                rpc();
                return true;
            }
            catch (Exception error)
            {
                Plugin.Log.LogError(error);
                return false;
            }
        }

        private void Done()
        {
            Active = false;
            Status = null;
            hostLanded = false;
        }

        // ------------------------------------------------------------------ clients

        internal void OnStart(string target, int homeSlot)
        {
            this.target = target;
            this.homeSlot = homeSlot;
            Active = true;
            hostLanded = false;
            waited = 0f;
            Status = "FOLLOWING THE HOST";
            if (JetFlight.Instance != null)
            {
                JetFlight.Instance.BeginWarp(target);
            }
        }

        internal void OnEnd()
        {
            // An end without its start (joined halfway) has no jet waiting.
            if (!Active)
            {
                return;
            }
            hostLanded = true;
            waited = 0f;
            Status = "WAITING FOR THE SHIP";
        }

        internal void OnCancel()
        {
            if (!Active)
            {
                return;
            }
            Done();
            if (JetFlight.Instance != null)
            {
                JetFlight.Instance.CancelWarp();
            }
        }

        private void Update()
        {
            if (!Active || Net.IsHost)
            {
                return;
            }
            waited += Time.unscaledDeltaTime;
            if (!hostLanded)
            {
                // The host went quiet: nothing will end this jump but giving it up.
                if (!Net.Connected || waited > LeaveTimeout + TravelTimeout + LandTimeout + FollowTimeout)
                {
                    Plugin.Log.LogWarning("Jump to " + target + " lost the host.");
                    OnCancel();
                }
                return;
            }
            // Out once this side's ship is down at the moon, or after a while anyway.
            StartOfRound round = StartOfRound.Instance;
            bool landed = round != null && round.shipHasLanded && !round.inShipPhase
                && round.currentLevel != null && round.currentLevel.PlanetName == target;
            if (!landed && waited < FollowTimeout)
            {
                return;
            }
            Done();
            Arrive(homeSlot);
        }

        // ------------------------------------------------------------------ arrival

        private static void Arrive(int slot)
        {
            if (JetFlight.Instance == null)
            {
                return;
            }
            Vector3 position, ship;
            Quaternion rotation;
            Arrival(slot, out position, out rotation, out ship);
            JetFlight.Instance.EndWarp(position, rotation, ship);
        }

        /// <summary>
        /// Over the ship (or the main entrance without one), level, facing the ship's way; slot 0
        /// in the middle, then right and left in turn, 40 m apart.
        /// </summary>
        private static void Arrival(int slot, out Vector3 position, out Quaternion rotation, out Vector3 ship)
        {
            StartOfRound round = StartOfRound.Instance;
            Vector3 heading = Vector3.forward;
            if (round != null && round.elevatorTransform != null)
            {
                ship = round.elevatorTransform.position;
                heading = round.elevatorTransform.forward;
            }
            else
            {
                ship = RoundManager.FindMainEntrancePosition(true, true);
            }
            heading.y = 0f;
            if (heading.sqrMagnitude < 0.01f)
            {
                heading = Vector3.forward;
            }
            rotation = Quaternion.LookRotation(heading.normalized, Vector3.up);
            float side = (slot % 2 == 1 ? 1f : -1f) * ((slot + 1) / 2) * SlotSpacing;
            position = ship + rotation * Vector3.right * side;
            float top = ship.y;
            RaycastHit ground;
            if (Physics.Raycast(new Vector3(position.x, ship.y + 3000f, position.z), Vector3.down, out ground,
                6000f, MoonCompat.SolidMask(), QueryTriggerInteraction.Ignore))
            {
                top = Mathf.Max(top, ground.point.y);
            }
            position.y = Mathf.Max(ship.y + ArriveHeight, top + Clearance);
        }
    }
}
