using System;
using System.Collections.Generic;
using HarmonyLib;
using UnityEngine;

namespace JetCheatMod
{
    // Explosions and smoke, mostly the game's own.
    internal sealed class Effects : MonoBehaviour
    {
        internal static Effects Instance;
        private readonly List<Particle> live = new List<Particle>();
        private Material smoke, dust, fire;
        private float lastBurst;
        private bool warned;

        /// <summary>
        /// The last Awake wins, and Instance is not cleared when this is destroyed.
        /// </summary>
        private void Awake() { Instance = this; }

        // The game's own explosion, moved. It is only there once a round has
        // loaded it; elsewhere there is nothing to show.
        internal void GameExplosion(Vector3 position, float volume) { GameExplosion(position, volume, 1f); }

        // The game's own explosion, moved and scaled. Scaling it means scaling
        // the size, the speed and the gravity of its particles and the range
        // of its sounds - scale the object alone and small particles zip away.
        internal void GameExplosion(Vector3 position, float volume, float size)
        {
            StartOfRound round = StartOfRound.Instance;
            GameObject prefab = round != null ? round.explosionPrefab : null;
            if (prefab == null)
            {
                // Warns once per instance; later calls outside a round return silently.
                if (!warned) Plugin.Log.LogWarning(
                    "The game's explosion is not loaded here (not in a round?).");
                warned = true;
                return;
            }
            // Without the container, the blast is placed at the scene root.
            Transform parent = RoundManager.Instance != null
                && RoundManager.Instance.mapPropsContainer != null
                ? RoundManager.Instance.mapPropsContainer.transform : null;
            GameObject blast = UnityEngine.Object.Instantiate(
                prefab, position, Quaternion.Euler(-90f, 0f, 0f), parent);
            // Only shrinking is applied; a size above one leaves the blast at full size. The small
            // margin keeps 1 from counting as a shrink through float noise.
            if (size < 0.999f)
            {
                blast.transform.localScale = Vector3.one * size;
                foreach (ParticleSystem part in blast.GetComponentsInChildren<ParticleSystem>(true))
                {
                    ParticleSystem.MainModule main = part.main;
                    // shrink the particles and their size limits with everything
                    // else - otherwise a small blast keeps its full-size shards
                    main.scalingMode = ParticleSystemScalingMode.Hierarchy;
                    // Speed and gravity shrink in step with size: at 0.35 the shards fly at 35%
                    // speed and fall with 35% of the gravity.
                    main.startSpeedMultiplier *= size;
                    main.gravityModifierMultiplier *= size;
                    ParticleSystem.VelocityOverLifetimeModule velocity = part.velocityOverLifetime;
                    if (velocity.enabled)
                    {
                        velocity.xMultiplier *= size;
                        velocity.yMultiplier *= size;
                        velocity.zMultiplier *= size;
                        velocity.radialMultiplier *= size;
                        velocity.orbitalXMultiplier *= size;
                        velocity.orbitalYMultiplier *= size;
                        velocity.orbitalZMultiplier *= size;
                    }
                    ParticleSystem.ForceOverLifetimeModule force = part.forceOverLifetime;
                    if (force.enabled)
                    {
                        force.xMultiplier *= size;
                        force.yMultiplier *= size;
                        force.zMultiplier *= size;
                    }
                    ParticleSystem.LimitVelocityOverLifetimeModule limit = part.limitVelocityOverLifetime;
                    if (limit.enabled) limit.limitMultiplier *= size;
                    ParticleSystem.NoiseModule noise = part.noise;
                    if (noise.enabled) noise.strengthMultiplier *= size;
                    ParticleSystemRenderer partRenderer = part.GetComponent<ParticleSystemRenderer>();
                    if (partRenderer != null)
                    {
                        // Zero, so shrunken particles are not held up to a minimum screen size.
                        partRenderer.minParticleSize = 0f;
                        if (partRenderer.renderMode == ParticleSystemRenderMode.VerticalBillboard)
                            partRenderer.renderMode = ParticleSystemRenderMode.Billboard;
                    }
                }
                // a little light, and the sounds reach less far, though never
                // under seven tenths of their range
                foreach (Light l in blast.GetComponentsInChildren<Light>(true))
                    l.range *= size;
                // E.g. size 0.35 keeps 0.7 of the range, while size 0.8 keeps 0.8.
                foreach (AudioSource sound in blast.GetComponentsInChildren<AudioSource>(true))
                    sound.maxDistance *= Mathf.Max(0.7f, size);
            }
            // once, the explosion's settings - what it is made of and how it is
            // heard at a distance - printed so a quieter one can be made to match
            if (!described)
            {
                described = true;
                // Runs after the size scaling, so if the first explosion is a small one, the
                // printed numbers are already shrunk. The flag is static: one print per session,
                // not one per instance.
                foreach (ParticleSystem part in blast.GetComponentsInChildren<ParticleSystem>(true))
                {
                    ParticleSystemRenderer partRenderer = part.GetComponent<ParticleSystemRenderer>();
                    ParticleSystem.MainModule main = part.main;
                    Plugin.Log.LogInfo("Explosion part " + part.name + ": speed " + main.startSpeedMultiplier
                        + ", size " + main.startSizeMultiplier + ", gravity " + main.gravityModifierMultiplier
                        + ", life " + main.startLifetimeMultiplier + ", space " + main.simulationSpace
                        + ", velocity " + part.velocityOverLifetime.enabled + ", force "
                        + part.forceOverLifetime.enabled + ", render " + (partRenderer != null
                        ? partRenderer.renderMode + " min " + partRenderer.minParticleSize + " max "
                        + partRenderer.maxParticleSize + " lengthScale " + partRenderer.lengthScale
                        + " velScale " + partRenderer.velocityScale + " camVel "
                        + partRenderer.cameraVelocityScale : "none"));
                }
                foreach (AudioSource sound in blast.GetComponentsInChildren<AudioSource>(true))
                    Plugin.Log.LogInfo("Explosion sound: volume " + sound.volume + ", max " + sound.maxDistance
                        + ", rolloff " + sound.rolloffMode + ", spatial " + sound.spatialBlend);
            }
            blast.SetActive(true);
            // Between 0.999 and 1.001 the sounds are left as made.
            if (volume < 0.999f)
            {
                foreach (AudioSource sound in blast.GetComponentsInChildren<AudioSource>(true))
                    sound.volume *= volume;
            }
            else if (volume > 1.001f)
            {
                // one explosion's sound, twice and reaching farther
                foreach (AudioSource sound in blast.GetComponentsInChildren<AudioSource>(true))
                {
                    if (sound.clip == null) continue;
                    // GetComponentsInChildren returned its array before this loop began, so the
                    // sources added here are not visited again and copied in turn.
                    AudioSource extra = sound.gameObject.AddComponent<AudioSource>();
                    extra.clip = sound.clip;
                    extra.outputAudioMixerGroup = sound.outputAudioMixerGroup;
                    extra.spatialBlend = sound.spatialBlend;
                    extra.rolloffMode = sound.rolloffMode;
                    extra.minDistance = sound.minDistance;
                    extra.maxDistance = sound.maxDistance * 1.3f;
                    // Copied so that a Custom rolloff falls off the same way as the original's.
                    extra.SetCustomCurve(AudioSourceCurveType.CustomRolloff,
                        sound.GetCustomCurve(AudioSourceCurveType.CustomRolloff));
                    // The extra copy gets the part above one: volume 1.8 gives it 0.8 of the
                    // original's volume, 1.4 gives 0.4, and anything from 2 up is capped at full.
                    extra.volume = Mathf.Clamp01(sound.volume * (volume - 1f));
                    extra.pitch = sound.pitch * 0.92f;
                    extra.Play();
                }
            }
            // Removed after ten seconds whatever it holds, including the extra sound sources.
            UnityEngine.Object.Destroy(blast, 10f);
        }

        // The game's turret firing sound, looked up once and kept.
        private static bool described;
        private static bool turretSearched;
        private static AudioClip turretFire;
        internal static AudioClip TurretFire
        {
            get
            {
                // Until a clip is found, every read scans all loaded turrets again; the search
                // stops only once one is kept.
                if (!turretSearched || turretFire == null)
                {
                    turretSearched = true;
                    foreach (Turret turret in Resources.FindObjectsOfTypeAll<Turret>())
                    {
                        if (turret == null || turret.firingSFX == null) continue;
                        turretFire = turret.firingSFX;
                        Plugin.Log.LogInfo("Gun sound: the turret's " + turretFire.name
                            + " (" + turretFire.length.ToString("0.00") + " s)");
                        break;
                    }
                }
                return turretFire;
            }
        }

        // A sound we keep playing - switched on and off with the firing.
        internal static AudioSource GunLoop(GameObject on, bool spatial)
        {
            AudioClip clip = CustomAssets.Gun != null ? CustomAssets.Gun : TurretFire;   // our own sound, or the game's
            // Null when neither clip exists; SetGunLoop accepts that null.
            if (clip == null) return null;
            // A new source on each call, so calling twice on one object gives two.
            AudioSource sound = on.AddComponent<AudioSource>();
            sound.clip = clip; sound.loop = true; sound.playOnAwake = false;
            sound.spatialBlend = spatial ? 1f : 0f;
            sound.rolloffMode = AudioRolloffMode.Logarithmic;
            sound.minDistance = 15f; sound.maxDistance = 600f;  // stays audible across the map
            sound.dopplerLevel = 0.3f;  // rises as it nears, falls as it passes
            return sound;
        }

        internal static void SetGunLoop(AudioSource source, bool firing, float volume)
        {
            if (source == null) return;
            source.volume = volume;
            // Starts only when not already playing, so calling it every frame does not restart the
            // clip.
            if (firing && !source.isPlaying) source.Play();
            else if (!firing && source.isPlaying) source.Stop();
        }

        // A small, quiet explosion as the jet dies - at most one every tenth
        // of a second.
        internal void Burst(Vector3 position)
        {
            // Per instance. lastBurst starts at zero, so a burst in the first tenth of a second
            // after startup is dropped.
            if (Time.time - lastBurst < 0.1f) return;
            lastBurst = Time.time;
            GameExplosion(position, 0.45f, 0.35f);
        }

        // The whole thing: the game's damaging explosion, a loud blast and a
        // string of lighter ones after it.
        internal void BigExplosion(Vector3 position)
        {
            BigExplosion(position, true);
        }

        internal void BigExplosion(Vector3 position, bool hurt)
        {
            if (hurt)
            {
                // the game's own explosion hurts, exactly as designed
                try
                {
                    // Raised half a unit above the point. If it throws, the warning is logged and
                    // the visual explosion below still plays.
                    Landmine.SpawnExplosion(position + Vector3.up * 0.5f, false,
                        8f, 15f, 50, 40f, null, false);
                }
                catch (Exception e)
                {
                    Plugin.Log.LogWarning("Explosion damage failed: " + e.Message);
                }
            }
            // its sound, louder than it was made with; the flash is part
            // of the same prefab
            GameExplosion(position, 1.8f);
            // and a handful of lighter ones, going off after a moment - a burst
            // that plays out
            for (int i = 0; i < 7; i++)
            {
                Vector3 at = UnityEngine.Random.insideUnitSphere * 7f;
                // The height is folded upward and flattened, so every offset lies above the point,
                // at most 5.6 high and 7 out.
                at.y = Mathf.Abs(at.y) * 0.8f;
                // Each delay is i times its own random step, so later indexes mostly, but not
                // always, go off later; the last lands between 0.44 and 0.92 s after. The first
                // three are louder than 1 and so also get the extra, deeper copy.
                pending.Add(new Pending
                {
                    Position = position + at,
                    At = Time.time + 0.08f + i * UnityEngine.Random.Range(0.06f, 0.14f),
                    Volume = i < 3 ? 1.4f : 0.8f
                });
            }
        }

        /// <summary>
        /// Fired only from Update, so they wait while this component is disabled and are lost with
        /// it if it is destroyed.
        /// </summary>
        private readonly List<Pending> pending = new List<Pending>();
        private sealed class Pending { public Vector3 Position; public float At; public float Volume; }

        // SMOKE. The game's own: the jet pack's exhaust, the mech's thruster
        // smoke and the puffer's spore cloud, each kept as a reference. Copies
        // are made of them and switched on; the originals stay as they are.
        private static bool searched;
        private static ParticleSystem trailSource, thrusterSource;
        private static GameObject puffSource;

        private static void FindGameSmoke()
        {
            // The flag is set only once a round exists, so earlier calls retry later. After one
            // search, anything not found is never looked for again in the session.
            if (searched) return;
            StartOfRound round = StartOfRound.Instance;
            if (round == null) return;
            searched = true;
            try
            {
                // the exhaust of the game's own jet pack
                if (round.allItemsList != null && round.allItemsList.itemsList != null)
                    foreach (Item item in round.allItemsList.itemsList)
                    {
                        if (item == null || item.spawnPrefab == null) continue;
                        JetpackItem pack = item.spawnPrefab.GetComponent<JetpackItem>();
                        if (pack != null && pack.smokeTrailParticle != null)
                        {
                            trailSource = pack.smokeTrailParticle;
                            break;
                        }
                    }
                // the leg smoke of the walking mech, and the spore puff the
                // puffer lets out
                if (round.levels != null)
                    foreach (SelectableLevel level in round.levels)
                    {
                        if (level == null) continue;
                        // All three enemy lists of every level are searched; the first mech and
                        // the first puffer found are kept.
                        List<SpawnableEnemyWithRarity>[] lists = new[] {
                            level.OutsideEnemies, level.Enemies, level.DaytimeEnemies };
                        foreach (List<SpawnableEnemyWithRarity> list in lists)
                        {
                            if (list == null) continue;
                            foreach (SpawnableEnemyWithRarity spawn in list)
                            {
                                GameObject enemy = spawn != null && spawn.enemyType != null
                                    ? spawn.enemyType.enemyPrefab : null;
                                if (enemy == null) continue;
                                RadMechAI mech = enemy.GetComponent<RadMechAI>();
                                if (thrusterSource == null && mech != null
                                    && mech.smokeLeftLeg != null)
                                    thrusterSource = mech.smokeLeftLeg;
                                PufferAI puffer = enemy.GetComponent<PufferAI>();
                                if (puffSource == null && puffer != null
                                    && puffer.smokePrefab != null)
                                    puffSource = puffer.smokePrefab;
                            }
                        }
                    }
            }
            catch (Exception e)
            {
                Plugin.Log.LogWarning("Looking for the game's smoke failed: " + e.Message);
            }
            // Logged even when the search threw, showing what was found before the failure.
            Plugin.Log.LogInfo("Game smoke: trail " + (trailSource != null)
                + ", thruster " + (thrusterSource != null)
                + ", puff " + (puffSource != null));
        }

        private static ParticleSystem CopyParticles(ParticleSystem source, Transform parent,
            Vector3 position, Quaternion rotation, float size)
        {
            // Parented after creation with the world position kept. The scale set next is local,
            // so under a scaled parent the smoke's size is multiplied by the parent's scale.
            GameObject copy = UnityEngine.Object.Instantiate(
                source.gameObject, position, rotation);
            copy.name = "JetGameSmoke";
            if (parent != null) copy.transform.SetParent(parent, true);
            copy.transform.localScale = Vector3.one * size;
            // nothing of the original's comes along: not its sound, not its
            // colliders, not its scripts - the smoke only
            foreach (AudioSource sound in copy.GetComponentsInChildren<AudioSource>(true))
                sound.enabled = false;
            foreach (Collider col in copy.GetComponentsInChildren<Collider>(true))
                UnityEngine.Object.Destroy(col);
            // Disabled, not removed: they stay on the copy but are no longer updated.
            foreach (MonoBehaviour script in copy.GetComponentsInChildren<MonoBehaviour>(true))
                script.enabled = false;
            ParticleSystem system = copy.GetComponent<ParticleSystem>();
            // its particles stay where they were put down, rather than moving
            // along with whatever it is mounted on
            foreach (ParticleSystem part in copy.GetComponentsInChildren<ParticleSystem>(true))
            {
                ParticleSystem.MainModule main = part.main;
                main.scalingMode = ParticleSystemScalingMode.Hierarchy;
                main.simulationSpace = ParticleSystemSimulationSpace.World;
                // Nothing starts by itself on activation, and stopping neither disables nor
                // destroys the copy; the caller plays it, and the timed Destroy calls remove it.
                main.playOnAwake = false;
                main.stopAction = ParticleSystemStopAction.None;
            }
            // An inactive source gives an inactive copy. This turns it on, with nothing playing,
            // because playOnAwake is off.
            copy.SetActive(true);
            return system;
        }

        // The trail the jet lays out along its course: the game's own exhaust,
        // switched off, to be switched on while it is moving.
        internal ParticleSystem MakeTrail(Transform jet, Vector3 local)
        {
            FindGameSmoke();
            // Null when no jet pack smoke was found, so callers must allow for that.
            if (trailSource == null) return null;
            ParticleSystem trail = CopyParticles(trailSource, jet,
                jet.TransformPoint(local),
                jet.rotation * Quaternion.Euler(180f, 0f, 0f), 2.5f);
            // Cleared as well as stopped, so the trail starts empty and stays off until the caller
            // plays it.
            trail.Stop(true, ParticleSystemStopBehavior.StopEmittingAndClear);
            return trail;
        }

        // On the wreck: the game's exhaust and its thruster smoke, both playing.
        internal List<ParticleSystem> WreckSmoke(Transform wreck, Vector3 local)
        {
            FindGameSmoke();
            List<ParticleSystem> smoke = new List<ParticleSystem>();
            Quaternion up = wreck.rotation * Quaternion.Euler(180f, 0f, 0f);
            if (trailSource != null)
            {
                ParticleSystem trail = CopyParticles(trailSource, wreck,
                    wreck.TransformPoint(local), up, 3.2f);
                trail.Play(true);
                smoke.Add(trail);
            }
            if (thrusterSource != null)
            {
                ParticleSystem thruster = CopyParticles(thrusterSource, wreck,
                    wreck.TransformPoint(local), up, 1.3f);
                thruster.Play(true);
                smoke.Add(thruster);
            }
            return smoke;
        }

        // Let them go where they are, to go on alone - off the wreck, no longer
        // emitting, and gone a little later.
        internal static void LetGo(List<ParticleSystem> smoke)
        {
            if (smoke == null) return;
            foreach (ParticleSystem s in smoke)
            {
                if (s == null) continue;
                // The world position is kept, so the smoke stays where the wreck was, and the
                // emitted particles get 8 s to fade.
                s.transform.SetParent(null, true);
                s.Stop(true, ParticleSystemStopBehavior.StopEmitting);
                UnityEngine.Object.Destroy(s.gameObject, 8f);
            }
            // Cleared, so a second call with the same list does nothing.
            smoke.Clear();
        }

        // A blast of smoke where it dies on the ground - the game's own, sent
        // out in all directions. True when something was made.
        internal bool GroundBlast(Vector3 ground)
        {
            return GroundBlast(ground, 3, 2.5f, 2.2f, Vector3.zero);
        }

        internal bool GroundBlast(Vector3 ground, int count, float spread, float size, Vector3 away)
        {
            FindGameSmoke();
            // The thruster smoke comes first and the puff is used only when it is missing; false
            // means neither was found.
            if (thrusterSource != null)
            {
                for (int n = 0; n < count; n++)
                {
                    // each one away from the middle, so the plume sweeps out
                    // sideways rather than stacking on top of itself
                    Vector2 flat = UnityEngine.Random.insideUnitCircle.normalized * spread;
                    Vector3 at = new Vector3(flat.x, 0.6f, flat.y) + away;
                    ParticleSystem push = CopyParticles(thrusterSource, null,
                        ground + at,
                        Quaternion.LookRotation(new Vector3(at.x, 0.3f, at.z)), size);
                    push.Play(true);
                    // told to play, never stopped - so it is destroyed after a while
                    UnityEngine.Object.Destroy(push.gameObject, 6f);
                }
                return true;
            }
            if (puffSource != null)
            {
                // the puff carries its sound and a collider: the sound turned
                // down, the collider taken off
                GameObject puff = UnityEngine.Object.Instantiate(
                    puffSource, ground + Vector3.up * 0.5f, Quaternion.identity);
                foreach (AudioSource sound in puff.GetComponentsInChildren<AudioSource>(true))
                    sound.volume *= 0.3f;
                foreach (Collider col in puff.GetComponentsInChildren<Collider>(true))
                    UnityEngine.Object.Destroy(col);
                // Unlike the copies above, its scripts are left running. The 2 is an absolute
                // scale.
                puff.transform.localScale = Vector3.one * 2f;
                UnityEngine.Object.Destroy(puff, 6f);
                return true;
            }
            return false;
        }

        // Materials for the home-made particles, made once.
        private void MakeMaterials()
        {
            // One check covers all three, since they are made together.
            if (smoke != null) return;
            smoke = Gfx.Solid(new Color(0.07f, 0.07f, 0.075f),
                0f, 0.05f);
            dust = Gfx.Solid(
                new Color(0.42f, 0.38f, 0.32f), 0f, 0.05f);
            fire = Gfx.Solid(
                new Color(0.28f, 0.22f, 0.18f), 0f, 0.05f);
        }

        // A sphere that grows to its peak, drifts and shrinks away.
        private void Spawn(Vector3 position, Material material, float from, float to,
            float life, Vector3 velocity, float gravity, float drag, float peak)
        {
            MakeMaterials();
            GameObject shape = GameObject.CreatePrimitive(PrimitiveType.Sphere);
            // Removed at once rather than at the end of the frame, so the sphere never collides,
            // not even in the frame it is made.
            UnityEngine.Object.DestroyImmediate(shape.GetComponent<Collider>());
            shape.name = "JetFx";
            shape.transform.position = position;
            shape.transform.localScale = Vector3.one * from;
            Renderer look = shape.GetComponent<Renderer>();
            // Shared, so every sphere uses one of the three materials and none is copied per puff.
            look.sharedMaterial = material;
            look.shadowCastingMode = UnityEngine.Rendering.ShadowCastingMode.Off;
            live.Add(new Particle
            {
                Shape = shape, Velocity = velocity, Gravity = gravity, Drag = drag,
                Life = life, From = from, To = to, Peak = peak
            });
        }

        // Two puffs of dust thrown out sideways from where something hits
        // the ground.
        internal void Dust(Vector3 ground)
        {
            for (int i = 0; i < 2; i++)
            {
                Vector2 around = UnityEngine.Random.insideUnitCircle.normalized;
                Vector3 sideways = new Vector3(around.x, 0f, around.y);
                Spawn(ground + sideways * 2f + Vector3.up * 0.4f, dust,
                    0.6f, UnityEngine.Random.Range(2.5f, 4f), 1.6f,
                    sideways * UnityEngine.Random.Range(8f, 16f) + Vector3.up * 1.5f,
                    -0.4f, 1.8f, 0.5f);
            }
        }

        // One puff of smoke, now and then a fiery one, rising as it drifts.
        internal void Puff(Vector3 position, bool fiery)
        {
            // Needed here and not only in Spawn: the material is picked as an argument before
            // Spawn runs, so the fields must already exist by then.
            MakeMaterials();
            Spawn(position, fiery && UnityEngine.Random.value < 0.4f ? fire : smoke,
                0.5f, UnityEngine.Random.Range(1.6f, 2.6f), 1.5f,
                UnityEngine.Random.insideUnitSphere * 1.5f + Vector3.up, -0.3f, 1f, 0.45f);
        }

        private void Update()
        {
            // Backwards, so RemoveAt does not skip the next entry.
            for (int i = pending.Count - 1; i >= 0; i--)
            {
                if (Time.time < pending[i].At) continue;
                GameExplosion(pending[i].Position, pending[i].Volume);
                pending.RemoveAt(i);
            }
            float dt = Time.deltaTime;
            for (int i = live.Count - 1; i >= 0; i--)
            {
                Particle p = live[i];
                // A shape destroyed from elsewhere only drops its entry.
                if (p.Shape == null) { live.RemoveAt(i); continue; }
                p.Age += dt;
                if (p.Age >= p.Life)
                {
                    UnityEngine.Object.Destroy(p.Shape);
                    live.RemoveAt(i);
                    continue;
                }
                // A negative Gravity pushes upward, which is what makes the dust and the puffs
                // rise.
                p.Velocity += Vector3.down * p.Gravity * dt;
                // Drag acts as a per-second rate: drag 1.8 at 60 frames a second takes about 3%
                // off the speed each frame.
                p.Velocity /= 1f + p.Drag * dt;
                Transform t = p.Shape.transform;
                t.position += p.Velocity * dt;
                float along = p.Age / p.Life;
                // Up to Peak, a fraction of the life, the size eases out from From to To; after
                // it, the size falls linearly to zero at the end. E.g. a puff with From 0.5, To 2
                // and Peak 0.45 is about 1.54 wide at a fifth of its life.
                float size = along < p.Peak
                    ? Mathf.Lerp(p.From, p.To, 1f - (1f - along / p.Peak) * (1f - along / p.Peak))
                    : Mathf.Lerp(p.To, 0f, (along - p.Peak) / (1f - p.Peak));
                t.localScale = Vector3.one * size;
            }
        }

        /// <summary>
        /// A class, not a struct, so the changes Update makes through a local reference stay in the
        /// list.
        /// </summary>
        private sealed class Particle
        {
            public GameObject Shape;
            public Vector3 Velocity;
            public float Gravity, Drag, Age, Life, From, To, Peak;
        }
    }
}
