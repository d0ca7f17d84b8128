/*
 * Runs up to five locally simulated enemy jets that chase the local player, whether the player is
 * flying a jet or on foot, and shoot visible bullets at them. Spawn checks the round state, places
 * the pilots in a ring around the target and registers each with RemoteJets. Each frame, Update
 * moves bullets first and then flies every live pilot. Fly combines a lead-pursuit heading with a
 * break-away turn, separation from other pilots and terrain avoidance, pushes the pose to
 * RemoteJets and decides whether the pilot fires. Bullets are plain data swept by raycasts in
 * UpdateBullets, and their tracer objects are pooled in a stack that Drop and DespawnAll refill.
 */
using System;
using System.Collections.Generic;
using UnityEngine;
using UnityEngine.Rendering;

namespace JetCheatMod;

// Hostile AI jets, flown locally through the remote-jet machinery. They hunt the player, break off
// when close, burst-fire, steer apart from each other and avoid terrain and walls.
internal sealed class Bot : MonoBehaviour
{
    /// <summary>
    /// Also bounds the id range that IsBot accepts, so raising it widens the set of ids treated as
    /// bots.
    /// </summary>
    internal const int MaxBots = 5;

    /// <summary>
    /// Set in Awake, so it holds whichever Bot woke last.
    /// </summary>
    internal static Bot Instance;
    /// <summary>
    /// Maps bot id to display label. Spawn writes it and nothing here removes entries, so a reused
    /// id simply overwrites its old label.
    /// </summary>
    internal static readonly Dictionary<ulong, string> Labels = new Dictionary<ulong, string>();

    internal bool Alive => AliveCount > 0;

    /// <summary>
    /// Recounted by scanning the list on every read; Fire reads it once per shot.
    /// </summary>
    internal int AliveCount
    {
        get
        {
            var alive = 0;
            foreach (var pilot in pilots) if (pilot.Alive) alive++;
            return alive;
        }
    }

    internal int HitsOnYou => hitsOnYou;

    // the closest live pilot
    internal Vector3 Position
    {
        get
        {
            // The cached pilot is replaced only when it is null or dead, so the focus stays on one
            // pilot even after another gets closer. With no live pilot the position is
            // Vector3.zero.
            if (focus == null || !focus.Alive) focus = Nearest();
            return focus == null ? Vector3.zero : focus.Position;
        }
    }

    // bot ids sit in a fixed range above every possible player id
    internal static bool IsBot(ulong id) => id >= RemoteJets.BotId && id < RemoteJets.BotId + MaxBots;

    void Awake() => Instance = this;

    /// <summary>
    /// Speeds are in metres per second. Fly eases Speed toward Dash beyond 900 m from the target
    /// and toward Cruise otherwise. TurnRate is in degrees per second.
    /// </summary>
    const float Cruise = 58f, Dash = 85f;
    const float TurnRate = 55f;
    /// <summary>
    /// AimCone, in degrees, serves both as the on-target test in Fly and as the clamp on shot
    /// direction in Fire. Spread is the maximum random offset in degrees.
    /// </summary>
    const float FireRate = 8f, Spread = 1.8f, AimCone = 9f;
    const float Range = 750f;
    // bots hit you with bullets you can see and dodge
    const float BulletSpeed = 600f, BulletLife = 1.6f;
    /// <summary>
    /// Checked against shootersThisFrame, which UpdateTimed resets every frame, so at most this
    /// many pilots fire in one frame.
    /// </summary>
    const int MaxShooters = 1;

    int shootersThisFrame;
    int squadSize;
    /// <summary>
    /// The squad fire/hold toggle only matters when squadSize is above 1; a lone bot ignores it.
    /// </summary>
    float squadTimer;
    bool squadFiring;

    Vector3 lastTargetPosition;
    Vector3 targetVelocity;
    /// <summary>
    /// False after Spawn, so the first frame only records the target and takes no velocity sample
    /// from a stale position.
    /// </summary>
    bool hadTarget;
    int hitsOnYou;
    /// <summary>
    /// Built in Spawn; GroundBelow fills it lazily if it is still 0.
    /// </summary>
    int layerMask;
    AudioClip gunClip;
    AudioClip engineClip;
    Material tracerMaterial;
    GameObject tracerRoot;
    Pilot focus;

    internal string Spawn() => Spawn(1);

    /// <summary>
    /// Returns null on success or an uppercase reason when nothing was spawned. Any earlier bots
    /// are removed without explosions before the new ones appear.
    /// </summary>
    internal string Spawn(int count)
    {
        var me = Me();
        var round = StartOfRound.Instance;
        if (me == null || round == null) return "JOIN A GAME FIRST";
        if (me.isPlayerDead) return "YOU ARE DEAD";
        if (round.inShipPhase || !round.shipHasLanded) return "LAND ON A MOON FIRST";
        if (me.isInsideFactory) return "GO OUTSIDE FIRST";
        if (RemoteJets.Instance == null) return "NOT READY";

        DespawnAll(false);
        // For example, 8 becomes 5 and 0 becomes 1.
        count = Mathf.Clamp(count, 1, MaxBots);

        layerMask = MoonCompat.SolidMask();
        var shipLayer = LayerMask.NameToLayer("PlaceableShipObjects");
        // Removes that layer from the mask, so ground rays, wall sweeps and bullets ignore objects
        // on it.
        if (shipLayer >= 0) layerMask &= ~(1 << shipLayer);

        // Clips are resolved once and kept across spawns. A custom asset wins over the built-in
        // sound.
        if (gunClip == null) gunClip = CustomAssets.Gun != null ? CustomAssets.Gun : Sfx.Gun();
        if (engineClip == null) engineClip = CustomAssets.Engine != null ? CustomAssets.Engine : Sfx.Engine();

        var target = JetFlight.Flying ? JetFlight.Instance.JetTransform.position : me.transform.position;
        var heading = UnityEngine.Random.Range(0f, 360f);
        for (var i = 0; i < count; i++)
        {
            var pilot = new Pilot
            {
                Id = RemoteJets.BotId + (ulong)i,
                Label = count == 1 ? "BOT" : "BOT " + (i + 1),
            };
            Labels[pilot.Id] = pilot.Label;
            // Pilots are spread evenly around a random heading. For example, 3 bots at heading 40
            // get bearings of 40, 160 and 280 degrees and distances of 450, 500 and 550 m.
            var direction = Quaternion.Euler(0f, heading + i * 360f / count, 0f) * Vector3.forward;
            pilot.Position = target + direction * (450f + 50f * i);
            // The ray starts 1500 m up and reaches 3000 m down, so it finds ground up to 1500 m
            // below the spawn point. A miss returns -1e9, which the > -1e8 test detects.
            var ground = GroundBelow(pilot.Position + Vector3.up * 1500f, 3000f);
            // Example: target.y 10, i = 1 and ground at 30 give max(95, 180) = 180.
            pilot.Position.y = Mathf.Max(target.y + 60f + 25f * i, (ground > -1e8f ? ground : target.y) + 150f);
            pilot.Forward = (target - pilot.Position).normalized;
            pilot.Velocity = pilot.Forward * pilot.Speed;
            // Staggered first bursts (1.5, 2.8, 4.1 s and so on) keep pilots from opening fire
            // together.
            pilot.BurstTimer = 1.5f + i * 1.3f;
            pilot.Alive = true;

            // each jet of a squadron takes fewer hits to shoot down
            var hits = count > 1
                ? Mathf.RoundToInt(Plugin.BotHitsToShootDown.Value * 2 / 3f)
                : Plugin.BotHitsToShootDown.Value;
            // The Max(1, ...) guard raises a setting of 0 to one hit. A setting of 6 in a squadron
            // gives round(4) = 4.
            RemoteJets.Instance.SpawnLocal(pilot.Id, pilot.Label, Mathf.Max(1, hits),
                                           pilot.Position, Quaternion.LookRotation(pilot.Forward));
            MakeSounds(pilot);
            pilots.Add(pilot);
        }
        hadTarget = false;
        hitsOnYou = 0;
        squadSize = count;
        squadFiring = false;
        // The squad starts holding fire for 2 s, then alternates 1.2 s of firing with 2.4 s of
        // holding.
        squadTimer = 2f;
        Plugin.Log.LogInfo(count + " bot jet" + (count == 1 ? "" : "s") + " spawned.");
        if (Dogfight.Instance != null) Dogfight.Instance.Feed(count == 1 ? "BOT INCOMING" : count + " BOTS INCOMING", true);
        return null;
    }

    /// <summary>
    /// Sources go on the root of the first muzzle's hierarchy. Without a muzzle the pilot stays
    /// silent, which the null checks in Fly and Fire allow for.
    /// </summary>
    void MakeSounds(Pilot pilot)
    {
        var muzzle = RemoteJets.Instance.MuzzleOf(pilot.Id, 0);
        if (muzzle == null) return;
        var host = muzzle.root.gameObject;

        pilot.Engine = host.AddComponent<AudioSource>();
        pilot.Engine.clip = engineClip;
        pilot.Engine.loop = true;
        pilot.Engine.spatialBlend = 1f;
        pilot.Engine.rolloffMode = AudioRolloffMode.Logarithmic;
        pilot.Engine.minDistance = 12f;
        pilot.Engine.maxDistance = 450f;
        pilot.Engine.dopplerLevel = 0.5f;
        // Only the starting level; Fly resets the engine volume every frame.
        pilot.Engine.volume = Plugin.Volume.Value * 0.4f;
        pilot.Engine.Play();

        pilot.Guns = host.AddComponent<AudioSource>();
        pilot.Guns.spatialBlend = 1f;
        pilot.Guns.rolloffMode = AudioRolloffMode.Logarithmic;
        pilot.Guns.minDistance = 15f;
        pilot.Guns.maxDistance = 700f;
        // A non-null GunLoop makes Fire skip the one-shot gun sounds.
        pilot.GunLoop = Effects.GunLoop(host, true);
    }

    internal void Despawn(bool explode) => DespawnAll(explode);

    /// <summary>
    /// Remove skips dead pilots, so only live ones explode or are removed from RemoteJets. Tracers
    /// of bullets still in flight go back to the pool.
    /// </summary>
    void DespawnAll(bool explode)
    {
        foreach (var pilot in pilots) Remove(pilot, explode);
        pilots.Clear();
        foreach (var bullet in bullets) if (bullet.Tracer != null) { bullet.Tracer.SetActive(false); freeTracers.Push(bullet.Tracer); }
        bullets.Clear();
    }

    static void Remove(Pilot pilot, bool explode)
    {
        // Marks the pilot dead before the RemoteJets check, so it counts as dead locally even when
        // RemoteJets is gone.
        if (!pilot.Alive) return;
        pilot.Alive = false;
        if (RemoteJets.Instance == null) return;
        if (explode) RemoteJets.Instance.Explode(pilot.Id);
        else RemoteJets.Instance.RemoveLocal(pilot.Id);
    }

    void Update()
    {
        var startedAt = Perf.Now;
        UpdateTimed();
        Perf.Add(Perf.Bots, startedAt);
    }

    /// <summary>
    /// Bullets advance even with no pilots, so shots fired before the last bot fell still travel
    /// and can hit. A zero dt, as when paused, skips flying.
    /// </summary>
    void UpdateTimed()
    {
        var dt = Time.deltaTime;
        UpdateBullets(dt);
        if (pilots.Count == 0 || dt <= 0) return;

        var round = StartOfRound.Instance;
        var me = Me();
        if (round == null || me == null || round.inShipPhase || !round.shipHasLanded
            || Jump.Active || RemoteJets.Instance == null)
        {
            // Leaving the moon, losing the player, an active Jump or a missing RemoteJets clears
            // all bots silently.
            DespawnAll(false);
            return;
        }

        var target = TargetPosition(me);
        if (hadTarget)
        {
            // smoothed target velocity, so bots lead circling targets, not just straight ones
            var measured = (target - lastTargetPosition) / dt;
            // The 1 - exp(-4 dt) factor keeps smoothing independent of frame rate. At 60 fps it is
            // about 0.064 per frame, a time constant near 0.25 s.
            targetVelocity = Vector3.Lerp(targetVelocity, measured, 1f - Mathf.Exp(-4f * dt));
        }
        lastTargetPosition = target;
        hadTarget = true;

        // When not hunting, pilots drift in a 25 degree turn and neither break nor fire.
        var hunting = !me.isPlayerDead && !me.isInsideFactory;
        shootersThisFrame = 0;

        // a squadron alternates between firing and holding fire
        squadTimer -= dt;
        if (squadTimer <= 0f)
        {
            squadFiring = !squadFiring;
            squadTimer = squadFiring ? 1.2f : 2.4f;
        }

        foreach (var pilot in pilots)
        {
            if (!pilot.Alive) continue;
            // A pilot with negative health is marked dead here without Remove, so this class
            // issues no Explode or RemoveLocal for it.
            if (RemoteJets.Instance.LocalHealth(pilot.Id) < 0f)
            {
                pilot.Alive = false;
                Plugin.Log.LogInfo(pilot.Label + " destroyed.");
                continue;
            }
            Fly(pilot, target, hunting, dt);
        }

        if (AliveCount == 0)
        {
            // Clearing the list makes later frames return right after updating bullets.
            pilots.Clear();
            if (Dogfight.Instance != null) Dogfight.Instance.Feed("ALL BOTS DOWN", true);
        }
    }

    void Fly(Pilot p, Vector3 target, bool hunting, float dt)
    {
        var distance = Vector3.Distance(p.Position, target);
        // Leads by the bullet's time of flight. At 300 m that is 0.5 s, so a target moving at 40
        // m/s is led by 20 m.
        var lead = target + targetVelocity * (distance / BulletSpeed);
        var desired = (lead - p.Position).normalized;

        // vertical break - roll to one side, then pull the nose up
        var heading = hunting ? desired : Quaternion.AngleAxis(25f, Vector3.up) * p.Forward;
        // Against a player on foot, pilots break off from farther away and climb more steeply.
        var onFoot = !JetFlight.Flying;
        // While the break timer runs, the heading stays locked to BreakDirection and the pilot
        // does not re-aim.
        if (p.BreakTimer > 0f)
        {
            p.BreakTimer -= dt;
            heading = p.BreakDirection;
        }
        else if (hunting && distance < (onFoot ? 170f : 110f))
        {
            p.BreakTimer = onFoot ? 3.5f : 2.5f;
            var side = UnityEngine.Random.value < 0.5f ? 80f : -80f;
            var beam = Quaternion.AngleAxis(side, Vector3.up) * Flat(p.Forward);
            // An 80 degree side turn plus a vertical part: 0.9 gives about a 42 degree climb, 0.35
            // about 19 degrees.
            p.BreakDirection = (beam + Vector3.up * (onFoot ? 0.9f : 0.35f)).normalized;
            heading = p.BreakDirection;
        }

        // squadrons do not collide
        foreach (var other in pilots)
        {
            if (other == p || !other.Alive) continue;
            var away = p.Position - other.Position;
            var gap = away.magnitude;
            // The push grows linearly inside 60 m, with weight 0.75 at a 30 m gap. Gaps of 0.1 m
            // or less are skipped to avoid dividing by almost zero.
            if (gap > 0.1f && gap < 60f)
                heading = (heading + away / gap * (1f - gap / 60f) * 1.5f).normalized;
        }

        // the moon's invisible walls still hold
        var ground = GroundBelow(p.Position, 400f);
        // With no ground within 400 m, clearance counts as 1000 and never triggers a pull-up.
        var clearance = ground > -1e8f ? p.Position.y - ground : 1000f;
        // Looks three seconds of travel ahead, for example 174 m at Cruise.
        var wall = Physics.SphereCast(p.Position, 3f, p.Forward, out _, p.Speed * 3f, layerMask,
                                      QueryTriggerInteraction.Ignore);
        if (clearance < 70f || wall)
        {
            // Keeps the horizontal direction and forces a climb of about 50 degrees for low
            // clearance or 68 degrees for a wall.
            heading = Flat(heading) + Vector3.up * (wall ? 2.5f : 1.2f);
            heading.Normalize();
        }

        var before = p.Forward;
        // Turning is capped at 55 degrees per second, about 0.9 degrees per frame at 60 fps.
        p.Forward = Vector3.RotateTowards(p.Forward, heading, TurnRate * dt * Mathf.Deg2Rad, 0f).normalized;
        var yawRate = Vector3.SignedAngle(Flat(before), Flat(p.Forward), Vector3.up) / dt;
        // Bank opposes the yaw rate: 30 degrees per second of yaw aims for -39 degrees of bank,
        // clamped to ±70 and smoothed.
        p.Bank = Mathf.Lerp(p.Bank, Mathf.Clamp(-yawRate * 1.3f, -70f, 70f), 1f - Mathf.Exp(-3f * dt));

        // Speed changes 15 m/s per second, so going from Cruise to Dash takes about 1.8 s.
        p.Speed = Mathf.MoveTowards(p.Speed, distance > 900f ? Dash : Cruise, 15f * dt);

        var move = p.Forward * p.Speed * dt;
        // Sweeps this frame's move plus 0.5 m. A hit destroys the pilot with an explosion before
        // it moves, and the log records why avoidance did not save it.
        if (Physics.SphereCast(p.Position, 1.5f, p.Forward, out var solid, move.magnitude + 0.5f, layerMask,
                               QueryTriggerInteraction.Ignore))
        {
            Plugin.Log.LogInfo(p.Label + " crashed into " + solid.collider.name + " (layer " +
                LayerMask.LayerToName(solid.collider.gameObject.layer) + "), clearance " +
                Mathf.RoundToInt(clearance) + " m, wall ahead " + wall + ", diving " +
                Mathf.RoundToInt(-Mathf.Asin(p.Forward.y) * Mathf.Rad2Deg) + " deg");
            Remove(p, true);
            if (Dogfight.Instance != null) Dogfight.Instance.Feed(p.Label + " CRASHED", true);
            return;
        }

        p.Position += move;
        p.Velocity = p.Forward * p.Speed;
        var rotation = Quaternion.LookRotation(p.Forward, Quaternion.AngleAxis(p.Bank, p.Forward) * Vector3.up);
        // The final flag is true only above 63 m/s, which Cruise alone never reaches.
        RemoteJets.Instance.MoveLocal(p.Id, p.Position, rotation, p.Velocity, p.Speed > Cruise + 5f);

        if (p.Engine != null)
        {
            // Pitch runs from 0.8 at rest to about 1.07 at Cruise and 1.2 at Dash.
            p.Engine.pitch = 0.8f + p.Speed / Dash * 0.4f;
            p.Engine.volume = Plugin.Volume.Value * (JetFlight.Flying ? 0.4f : 0.2f);
        }

        // shoot in bursts; only one pilot fires per frame
        p.BurstTimer -= dt;
        // Each pilot alternates 1.2 s bursts with pauses as long as a bullet's life.
        if (p.BurstTimer <= 0f)
        {
            p.BurstOn = !p.BurstOn;
            p.BurstTimer = p.BurstOn ? 1.2f : BulletLife;
        }

        var onTarget = Vector3.Angle(p.Forward, desired) < AimCone;
        var shooting = squadSize <= 1 || squadFiring;
        var firing = hunting && p.BurstOn && shooting && onTarget && distance < Range
                     && p.BreakTimer <= 0f && shootersThisFrame < MaxShooters;
        Effects.SetGunLoop(p.GunLoop, firing, Plugin.Volume.Value * 0.55f);
        if (firing)
        {
            shootersThisFrame++;
            p.FireTimer -= dt;
            // Catches up on long frames: a 0.3 s frame takes FireTimer from -0.3 through three
            // shots to 0.075. Resetting it to 0 while not firing makes the first shot of a burst
            // immediate.
            while (p.FireTimer <= 0f)
            {
                p.FireTimer += 1f / FireRate;
                Fire(p, lead);
            }
        }
        else
        {
            p.FireTimer = 0f;
        }
    }

    static Vector3 TargetPosition(GameNetcodeStuff.PlayerControllerB me)
    {
        // the jet itself, or a point above the feet of a player on foot
        if (JetFlight.Flying && JetFlight.Instance.JetTransform != null)
            return JetFlight.Instance.JetTransform.position;
        // Aims 1.2 m above the feet of a player on foot.
        return me.transform.position + Vector3.up * 1.2f;
    }

    /// <summary>
    /// Compares squared distances and skips dead pilots; returns null when none are alive or there
    /// is no local player.
    /// </summary>
    Pilot Nearest()
    {
        var me = Me();
        if (me == null) return null;
        var target = TargetPosition(me);
        Pilot best = null;
        var bestDistance = float.MaxValue;
        foreach (var pilot in pilots)
        {
            if (!pilot.Alive) continue;
            var distance = (pilot.Position - target).sqrMagnitude;
            if (distance < bestDistance) { bestDistance = distance; best = pilot; }
        }
        return best;
    }

    void Fire(Pilot p, Vector3 lead)
    {
        var guns = RemoteJets.Instance;
        // NextGun increases with every shot, and MuzzleOf decides which muzzle that index picks.
        // With no muzzle, shots start 6 m ahead of the nose.
        var muzzle = guns.MuzzleOf(p.Id, p.NextGun++);
        var origin = muzzle != null ? muzzle.position : p.Position + p.Forward * 6f;

        // aim stays within the cone ahead; the spread widens with every extra live pilot
        var aim = (lead - origin).normalized;
        // Keeps the shot within 9 degrees of the nose even when the lead point lies outside that
        // cone.
        aim = Vector3.RotateTowards(p.Forward, aim, AimCone * Mathf.Deg2Rad, 0f);
        // One pilot gets ±1.8 degrees; three live pilots get 1.8 × 1.4 = 2.52 degrees.
        var spread = Spread * (1f + 0.2f * (AliveCount - 1));
        aim = Quaternion.Euler(UnityEngine.Random.Range(-spread, spread),
                               UnityEngine.Random.Range(-spread, spread), 0f) * aim;

        var bullet = new Bullet
        {
            Position = origin,
            Velocity = aim * BulletSpeed + p.Velocity * 0.2f,
            Life = BulletLife,
            Shooter = p.Id,
            Tracer = Tracer()
        };
        bullets.Add(bullet);

        guns.FlashGuns(p.Id);
        // with a gun-jet loop running, shot-sounds would be a duplicate of it
        if (p.GunLoop == null && p.Guns != null && gunClip != null)
        {
            p.Guns.pitch = UnityEngine.Random.Range(0.85f, 1f);
            p.Guns.PlayOneShot(gunClip, Plugin.Volume.Value * 0.6f);
        }
    }

    GameObject Tracer()
    {
        // The root and material are created together once and survive scene loads.
        if (tracerRoot == null)
        {
            tracerRoot = new GameObject("JetCheat bot tracers");
            DontDestroyOnLoad(tracerRoot);
            tracerMaterial = Gfx.Glow(new Color(1f, 0.35f, 0.2f), 14f);
        }

        GameObject tracer;
        if (freeTracers.Count > 0) tracer = freeTracers.Pop();
        else
        {
            tracer = GameObject.CreatePrimitive(PrimitiveType.Cube);
            // Removed at once so a new tracer never takes part in physics queries, including the
            // bullets' own raycasts.
            DestroyImmediate(tracer.GetComponent<Collider>());
            tracer.transform.SetParent(tracerRoot.transform, false);
            // A 5 m streak. UpdateBullets places its centre 2.5 m behind the bullet so it trails
            // the bullet point.
            tracer.transform.localScale = new Vector3(0.13f, 0.13f, 5f);
            var rend = tracer.GetComponent<Renderer>();
            rend.sharedMaterial = tracerMaterial;
            rend.shadowCastingMode = ShadowCastingMode.Off;
        }
        tracer.SetActive(true);
        return tracer;
    }

    void UpdateBullets(float dt)
    {
        if (bullets.Count == 0) return;
        var me = Me();

        // Walks backwards so RemoveAt in Drop does not skip the next bullet. A player hit is
        // checked before world geometry, and expiry only after the bullet has moved.
        for (var i = bullets.Count - 1; i >= 0; i--)
        {
            var b = bullets[i];
            b.Life -= dt;
            var step = b.Velocity * dt;
            var length = step.magnitude;
            // Guards against a zero-length step when velocity or dt is zero.
            var direction = step / Mathf.Max(length, 0.0001f);

            if (me != null && !me.isPlayerDead && HitsYou(me, b.Shooter, b.Position, direction, length))
            {
                Effects.Instance.Burst(b.Position + direction * Mathf.Min(length, 3f));
                Drop(i);
                continue;
            }
            if (Physics.Raycast(b.Position, direction, out var wall, length, layerMask, QueryTriggerInteraction.Ignore))
            {
                Effects.Instance.Burst(wall.point);
                // on foot, an impact within 3 m hurts
                if (me != null && !me.isPlayerDead && !JetFlight.Flying
                    && Vector3.Distance(wall.point, me.transform.position) < 3f) HurtOnFoot(me);
                Drop(i);
                continue;
            }

            b.Position += step;
            if (b.Life <= 0f) { Drop(i); continue; }
            b.Tracer.transform.SetPositionAndRotation(b.Position - direction * 2.5f, Quaternion.LookRotation(direction));
        }
    }

    readonly List<Pilot> pilots = new List<Pilot>();
    readonly List<Bullet> bullets = new List<Bullet>();
    readonly Stack<GameObject> freeTracers = new Stack<GameObject>();

    sealed class Pilot
    {
        public ulong Id;
        public string Label;
        public bool Alive;
        public Vector3 Position;
        public Vector3 Forward = Vector3.forward;
        public Vector3 Velocity;
        public float Speed = Cruise;
        public float Bank;
        public float BreakTimer;
        public Vector3 BreakDirection;
        public float BurstTimer;
        public bool BurstOn;
        public float FireTimer;
        public int NextGun;
        public AudioSource Engine;
        public AudioSource Guns;
        public AudioSource GunLoop;
    }

    sealed class Bullet
    {
        public Vector3 Position;
        public Vector3 Velocity;
        public float Life;
        public GameObject Tracer;
        /// <summary>
        /// The shooting pilot's id, passed to Dogfight.OnHit when a bolt strikes the player's jet.
        /// </summary>
        public ulong Shooter;
    }

    bool HitsYou(GameNetcodeStuff.PlayerControllerB me, ulong shooter, Vector3 from, Vector3 direction, float length)
    {
        if (JetFlight.Flying)
        {
            var jet = JetFlight.Instance.JetTransform;
            if (jet == null) return false;
            // skip bullets too far away before the box test
            if ((jet.position - from).sqrMagnitude > (length + 12f) * (length + 12f)) return false;
            // Tests the ray in the jet's local space against its hit box. An entry point beyond
            // this frame's step is a miss.
            if (!RemoteJets.RayBox(jet.InverseTransformPoint(from),
                                   jet.InverseTransformDirection(direction),
                                   RemoteJets.HitHalfSize, out var enter) || enter > length) return false;
            hitsOnYou++;
            // damage per bolt scales with the configured hits to shoot you down
            var volley = Mathf.Max(1, Plugin.BotHitsToShootYouDown.Value) * (squadSize > 1 ? 1.5f : 1f);
            // Example: JetHitsToShootDown 10 with BotHitsToShootYouDown 5 gives 2 per bolt from a
            // lone bot. A squadron makes the volley 7.5, which rounds to 1.
            var perBolt = Mathf.Max(1, Mathf.RoundToInt(Plugin.JetHitsToShootDown.Value / volley));
            if (Dogfight.Instance != null) Dogfight.Instance.OnHit(shooter, perBolt);
            return true;
        }
        // centre mass, not the feet
        var target = me.transform.position + Vector3.up * 1f;
        // Finds the closest point of this frame's segment to the target point and counts a hit
        // within 1.1 m.
        var t = Mathf.Clamp(Vector3.Dot(target - from, direction), 0f, length);
        if ((from + direction * t - target).sqrMagnitude > 1.1f * 1.1f) return false;
        hitsOnYou++;
        HurtOnFoot(me);
        return true;
    }

    static void HurtOnFoot(GameNetcodeStuff.PlayerControllerB me)
    {
        var hits = Mathf.Max(1, Plugin.BotShotsToKillYou.Value);
        // A setting of 3 deals 34 damage per hit. Failures are logged and do not stop the bullet
        // update.
        try { me.DamagePlayer(Mathf.CeilToInt(100f / hits), true, true, CauseOfDeath.Gunshots, 0, false, Vector3.zero); }
        catch (Exception e) { Plugin.Log.LogWarning("Bot damage failed: " + e.Message); }
    }

    void Drop(int index)
    {
        var bullet = bullets[index];
        if (bullet.Tracer != null) { bullet.Tracer.SetActive(false); freeTracers.Push(bullet.Tracer); }
        bullets.RemoveAt(index);
    }

    float GroundBelow(Vector3 from, float distance)
    {
        if (layerMask == 0) layerMask = MoonCompat.SolidMask();
        // Returns -1e9 on a miss; callers check > -1e8.
        return Physics.Raycast(from, Vector3.down, out var hit, distance, layerMask, QueryTriggerInteraction.Ignore)
            ? hit.point.y
            : -1e9f;
    }

    static Vector3 Flat(Vector3 v)
    {
        v.y = 0f;
        // A vector that is almost vertical has no horizontal direction, so it falls back to world
        // forward.
        return v.sqrMagnitude < 0.0001f ? Vector3.forward : v.normalized;
    }

    static GameNetcodeStuff.PlayerControllerB Me()
        => GameNetworkManager.Instance != null ? GameNetworkManager.Instance.localPlayerController : null;
}
