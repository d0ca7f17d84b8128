using System.Collections.Generic;
using BepInEx.Logging;
using GameNetcodeStuff;
using UnityEngine;
using UnityEngine.Rendering;

namespace JetCheatMod
{
    // Every other player's jet, rebuilt here from the small state they send, so
    // everyone sees everyone else flying -- boosting, firing or parked -- along with
    // the dummy and bot targets.
    internal sealed partial class RemoteJets : MonoBehaviour
    {
        // How long after the last word a Remote waits before it is dropped.
        private const float Timeout = 2f;

        // The dummy target, on an id no client will be given.
        internal const ulong DummyId = 999999;

        // A reserved id for bot jets, well above the clients'.
        internal const ulong BotId = 999980;

        // Past this distance a jet casts no shadows.
        private const float ShadowDistance = 150f;

        /// <summary>
        /// Set in Awake, so whichever instance wakes last is the one the rest of the mod reaches.
        /// </summary>
        internal static RemoteJets Instance;

        private readonly List<Tracer> tracers = new List<Tracer>();
        private readonly Stack<GameObject> freeTracers = new Stack<GameObject>();
        /// <summary>
        /// Players, the dummy and bots all share this map, keyed by id, so it holds at most one jet
        /// per id.
        /// </summary>
        private readonly Dictionary<ulong, Remote> jets = new Dictionary<ulong, Remote>();
        private Material tracerMaterial;
        private GameObject tracerRoot;
        private Texture2D white;
        private GUIStyle nameStyle;
        private GUIStyle edgeStyle;

        private void Awake()
        {
            Instance = this;
        }

        /// <summary>
        /// Called for each received state; a state with Flying false removes the jet, and the first
        /// flying state creates it.
        /// </summary>
        internal void Apply(Net.JetState state)
        {
            Remote remote;
            jets.TryGetValue(state.Client, out remote);

            // A client that is no longer flying takes its jet with it.
            if (!state.Flying)
            {
                if (remote != null) Remove(remote);
                return;
            }

            if (remote == null)
            {
                remote = new Remote { Client = state.Client, Model = JetModel.Build(false) };
                remote.Model.SetView(false);
                // Kept across scene loads; only Remove destroys it, through the model.
                DontDestroyOnLoad(remote.Model.Root);
                // The first pose is copied straight in, so the new jet does not glide over from
                // the origin.
                remote.Position = state.Position;
                remote.Rotation = state.Rotation;
                jets[state.Client] = remote;
                Plugin.Log.LogInfo("Player " + state.Client + " is flying a jet.");
            }

            // How fast it has been moving, worked out here from the gap between two
            // states rather than sent, and blended a little so it tracks the flight.
            float gap = Time.unscaledTime - remote.LastTargetTime;
            // The first state has LastTargetTime 0 and is skipped. Gaps outside 0.02 to 1 s leave
            // the estimate as it was. Example: 10 m in 0.1 s measures 100 m/s, and blended with an
            // old 80 m/s it gives 90 m/s.
            if (remote.LastTargetTime > 0f && gap > 0.02f && gap < 1f)
            {
                Vector3 measured = (state.Position - remote.LastTarget) / gap;
                // Faster than 400 m/s is taken as a bad packet and zeroes the estimate.
                remote.Velocity = measured.magnitude > 400f
                    ? Vector3.zero
                    : Vector3.Lerp(remote.Velocity, measured, 0.5f);
            }
            remote.LastTarget = state.Position;
            remote.LastTargetTime = Time.unscaledTime;

            remote.Target = state.Position;
            remote.TargetRotation = state.Rotation;
            remote.Boost = state.Boost;
            remote.Firing = state.Firing;
            remote.Parked = state.Parked;
            // Health arrives as a byte: 255 is full, and 128 is about 0.5.
            remote.Health = state.Health / 255f;
            // Refreshing LastSeen holds off the Timeout drop in Update.
            remote.LastSeen = Time.unscaledTime;
        }

        internal struct Contact
        {
            public Vector3 Position;
            public string Label;
            public bool Bot;
        }

        // Where every flying jet is, bots included and marked as such.
        internal void Contacts(List<Contact> into)
        {
            into.Clear();
            foreach (Remote remote in jets.Values)
            {
                if (remote.Parked || remote.Model.Root == null) continue;
                var contact = new Contact();
                contact.Position = remote.Model.Root.transform.position;
                contact.Label = LabelOf(remote);
                contact.Bot = remote.Dummy;
                into.Add(contact);
            }
        }

        /// <summary>
        /// Same fallback order as the name drawn in OnGUITimed; change both together.
        /// </summary>
        private static string LabelOf(Remote remote)
        {
            if (remote.Label != null) return remote.Label;
            if (remote.Dummy) return "TARGET";
            if (remote.Player != null) return remote.Player.playerUsername;
            return "Player " + remote.Client;
        }

        /// <summary>
        /// Every jet but the dummy and bots, parked ones included; a new list on each call.
        /// </summary>
        internal List<ulong> Flying()
        {
            var flying = new List<ulong>();
            foreach (Remote remote in jets.Values)
                if (!remote.Dummy) flying.Add(remote.Client);
            return flying;
        }

        // Whether the client is in a jet right now and not parked.
        internal bool IsPiloting(ulong client)
        {
            Remote remote;
            return jets.TryGetValue(client, out remote) && !remote.Parked;
        }

        // Half the size of the box a shot has to cross, in the jet's own frame.
        internal static readonly Vector3 HitHalfSize = new Vector3(5.2f, 1.6f, 6.4f);

        // The nearest jet crossed by a ray, tested against a box in the jet's own frame.
        internal bool HitTest(Vector3 origin, Vector3 direction, float distance,
                              out ulong client, out float at)
        {
            client = 0; at = float.MaxValue;
            foreach (Remote remote in jets.Values)
            {
                if (remote.Parked || remote.Model.Root == null) continue;
                Transform root = remote.Model.Root.transform;
                // Measured first, where the whole test is cheap and most shots are far
                // from most jets -- the rotation only paid for on the ones nearby.
                Vector3 toJet = root.position - origin;
                // The dot product is read as metres along the ray, so direction must be unit
                // length. Clamping keeps the closest point on the shot's segment.
                float alongRay = Mathf.Clamp(Vector3.Dot(toJet, direction), 0f, distance);
                // At unit scale the box's half-diagonal is sqrt(5.2² + 1.6² + 6.4²) ≈ 8.4 m, so a
                // jet whose centre is more than 10 m from the segment cannot be hit.
                if ((origin + direction * alongRay - root.position).sqrMagnitude > 10f * 10f)
                    continue;

                // In the jet's frame the box is axis-aligned, so one slab test covers any
                // rotation.
                Vector3 from = root.InverseTransformPoint(origin);
                Vector3 along = root.InverseTransformDirection(direction);
                float enter;
                // Keeping only a smaller enter picks the nearest jet along the ray.
                if (RayBox(from, along, HitHalfSize, out enter)
                    && enter <= distance && enter < at)
                { at = enter; client = remote.Client; }
            }
            return at < float.MaxValue;
        }

        /// <summary>
        /// Slab test. Each axis gives the span of t between its two faces, and the ray hits if the
        /// spans overlap. lo starts at 0, so an origin inside the box gives enter 0 and boxes
        /// behind the origin miss.
        /// </summary>
        internal static bool RayBox(Vector3 origin, Vector3 direction, Vector3 half, out float enter)
        {
            float lo = 0f, hi = float.MaxValue;
            enter = 0f;
            for (int axis = 0; axis < 3; axis++)
            {
                float o = origin[axis], d = direction[axis], h = half[axis];
                // A ray parallel to these faces never crosses them: it hits only if it already
                // lies between them, and the division by near zero is never made.
                if (Mathf.Abs(d) < 1e-6f) { if (o < -h || o > h) return false; continue; }
                float t1 = (-h - o) / d, t2 = (h - o) / d;
                // A negative direction component reaches the far face first, so the pair is
                // swapped.
                if (t1 > t2) { float t = t1; t1 = t2; t2 = t; }
                lo = Mathf.Max(lo, t1); hi = Mathf.Min(hi, t2);
                if (lo > hi) return false;
            }
            enter = lo;
            return true;
        }

        // A shot has hit this jet: flash it so the hit visibly registers, and for a bot
        // count the damage locally.
        internal void ShowHit(ulong client, float damage)
        {
            Remote remote;
            if (!jets.TryGetValue(client, out remote)) return;

            // The shot landing reads from outside, however the count goes.
            remote.HitFlash = 0.15f;
            // Only the bots are counted here. A player's plane reports its own health.
            if (!remote.Dummy) return;

            // A bot with a set number of hits loses that share per hit; otherwise the damage.
            remote.Health -= remote.HitsToDown > 0 ? 1f / remote.HitsToDown : damage;
            remote.LastSeen = Time.unscaledTime;   // a live event; keeps it from timing out

            // Example: HitsToDown 4 takes 0.25 per hit, so the fourth hit leaves 0 and downs the
            // bot. Float sums drift (150 shares of 1/150 leave a crumb), so under 1e-4 counts as 0.
            if (remote.Health <= 1e-4f)
            {
                // The position is read before Remove destroys the model.
                Effects.Instance.BigExplosion(remote.Model.Root.transform.position, false);
                Plugin.Log.LogInfo((remote.Label ?? "Dummy") + " jet shot down.");
                Remove(remote);
                if (Dogfight.Instance != null) Dogfight.Instance.OnDown(client, Net.LocalId);
            }
        }

        // A bot rigged on this client, carrying the id, the name and the hits it takes
        // to bring it down that it was given.
        internal void SpawnLocal(ulong id, string label, int hitsToDown,
                                 Vector3 position, Quaternion rotation)
        {
            // SpawnDummy first removes any jet already on this id.
            SpawnDummy(position, rotation, Vector3.zero, id);
            Remote remote = jets[id];
            remote.Label = label;
            remote.HitsToDown = hitsToDown;
            // Driven jets skip the free flight, gun sound and tracer timing in Update, and flash
            // only through FlashGuns.
            remote.Driven = true;     // ours to move
        }

        // Moves a driven jet; nothing else moves it.
        internal void MoveLocal(ulong id, Vector3 position, Quaternion rotation,
                                Vector3 velocity, bool boost)
        {
            Remote remote;
            if (!jets.TryGetValue(id, out remote)) return;
            // Setting the target and the smoothed pose together leaves no lag: the next Lerp moves
            // nothing.
            remote.Position = remote.Target = position;
            remote.Rotation = remote.TargetRotation = rotation;
            remote.Velocity = velocity;
            remote.Boost = boost;
            // A driven jet not moved for Timeout (2 s) is dropped.
            remote.LastSeen = Time.unscaledTime;
            if (remote.Model.Root != null)
                remote.Model.Root.transform.SetPositionAndRotation(position, rotation);
        }

        // A shot from a jet that is not ours: the next muzzle takes it and flashes briefly.
        internal void FlashGuns(ulong id)
        {
            Remote remote;
            if (!jets.TryGetValue(id, out remote) || remote.Model.Root == null) return;
            // Update lights the flash at NextGun % 2. A FlashTime of 0.045 s is under three frames
            // at 60 fps.
            remote.NextGun++;
            remote.FlashTime = 0.045f;
        }

        // The muzzle for a given shot index, wrapping over the jet's guns.
        internal Transform MuzzleOf(ulong id, int index)
        {
            Remote remote;
            if (!jets.TryGetValue(id, out remote) || remote.Model.Muzzles.Length == 0) return null;
            // Expects a non-negative index; for example, index 5 over 2 muzzles gives muzzle 1.
            return remote.Model.Muzzles[index % remote.Model.Muzzles.Length];
        }

        // Blows a jet up and removes it.
        internal void Explode(ulong id)
        {
            Remote remote;
            if (!jets.TryGetValue(id, out remote)) return;
            if (remote.Model.Root != null)
                Effects.Instance.BigExplosion(remote.Model.Root.transform.position, false);
            Remove(remote);
        }

        // Removes a jet without an explosion.
        internal void RemoveLocal(ulong id)
        {
            Remote remote;
            if (jets.TryGetValue(id, out remote)) Remove(remote);
        }

        // The health the local rigged jet for this bot has left, or -1 if there is none.
        internal float LocalHealth(ulong id)
        {
            Remote remote;
            // Callers read a negative result as no jet.
            return jets.TryGetValue(id, out remote) ? remote.Health : -1f;
        }
    }
}
