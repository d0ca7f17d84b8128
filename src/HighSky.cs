/*
 * Adds a high-altitude sky for a camera that climbs above a level. It uses two global volumes of
 * its own, fog for a cloud layer and a space sky copied from a universe volume profile in an asset
 * bundle, plus an optional CloudSea and a set of moon models. The constructor fixes three heights
 * from groundY and config values, loads the source profile once per process, and builds both
 * volumes at weight 0 and the moons inactive. Update must then run each frame with the camera
 * position; it sets the weights, the sea, a far-plane override read through FarClip, and each
 * moon's visibility, position and scale. Veil, the moon lookups and Describe read that state, and
 * Destroy releases it all.
 */
using System;
using System.Collections.Generic;
using System.IO;
using UnityEngine;
using UnityEngine.Rendering;
using UnityEngine.Rendering.HighDefinition;

namespace JetCheatMod
{
    // Two global volumes of its own, switched on by weight as the camera climbs:
    //
    // - Clouds: the fog weight rises from 100 below the cloud sea over 150, and
    //   the far plane follows the cloud sea while it is shown.
    // - Space: a copy of the ShipWindows universe volume, with its HDRI sky
    //   turning slowly and its volumetric clouds off, faded in from its height.
    // - Moons: each level is built from its planet prefab, or a sphere where it
    //   has none, placed inside the far plane and sized to a fixed apparent
    //   angle. The current one sits below and shrinks with height above the
    //   planet height.
    internal sealed class HighSky
    {
        /// <summary>
        /// Path of the universe prefab inside the bundle. If it does not load, FindSpace matches
        /// any asset name ending in universevolume.prefab.
        /// </summary>
        private const string UniversePrefab = "Assets/LethalCompany/Mods/plugins/ShipWindows/SkyBox/HDRI/UniverseVolume.prefab";
        private const float CloudThickness = 220f;
        /// <summary>
        /// Height over which the space weight ramps from 0 to 1 above spaceStart; 100 above it, the
        /// weight is 0.5.
        /// </summary>
        private const float SpaceFade = 200f;
        private const float CloudFadeOut = 300f;
        /// <summary>
        /// Static, so the bundle search runs once per process and every HighSky shares the profile
        /// found; each instance copies that profile's components rather than editing them.
        /// </summary>
        private static bool searched;
        private static VolumeProfile spaceSource;
        private readonly float groundY;
        /// <summary>
        /// World heights fixed at construction: groundY plus the configured cloud, space and planet
        /// heights.
        /// </summary>
        private readonly float cloudBase;
        private readonly float spaceStart;
        private readonly float planetStart;
        private readonly GameObject root;
        private readonly Volume spaceVolume;
        private readonly Volume cloudVolume;
        private readonly VolumeProfile spaceProfile;
        private readonly VolumeProfile cloudProfile;
        private readonly HDRISky hdri;
        private readonly CloudSea sea;
        private readonly List<Moon> moons = new List<Moon>();
        private readonly List<Material> moonMaterials = new List<Material>();
        /// <summary>
        /// 0 means no override, and FarClip then returns the caller's normal far plane.
        /// </summary>
        private float farClip;
        /// <summary>
        /// Distance from the eye at which moons are placed, 0.85 of the effective far plane,
        /// recomputed in each Update.
        /// </summary>
        private float distance;
        private sealed class Moon
        {
            /// <summary>
            /// ModelRadius is the largest half-extent of the centred model at unit scale. Angle is
            /// the apparent angular radius in radians: fixed for distant moons and recomputed every
            /// frame for the current one.
            /// </summary>
            public string Name;
            public SelectableLevel Level;
            public bool Locked;
            public Transform Wrapper;
            public float ModelRadius;
            public Vector3 Direction;
            public float Angle;
            public bool Current;
        }

        internal HighSky(float groundY, Camera camera)
        {
            this.groundY = groundY;
            cloudBase = groundY + Plugin.CloudHeight.Value;
            spaceStart = groundY + Plugin.SpaceHeight.Value;
            planetStart = groundY + Plugin.PlanetHeight.Value;
            // Must come before the profile copy below, since it fills spaceSource.
            FindSpace();

            root = new GameObject("JetHighSky");
            // Kept across scene loads; destroying it in Destroy removes both volumes and every
            // moon beneath it.
            UnityEngine.Object.DontDestroyOnLoad(root);

            // The space volume starts as a copy of the ShipWindows profile, with
            // a priority above the other global volumes.
            spaceProfile = ScriptableObject.CreateInstance<VolumeProfile>();
            if (spaceSource != null)
            {
                // Each component is instantiated, so overrides on the copy, such as the HDRI
                // rotation turned in Update, never write into the bundle's profile.
                foreach (VolumeComponent component in spaceSource.components)
                {
                    if (component == null)
                    {
                        continue;
                    }

                    VolumeComponent copy = UnityEngine.Object.Instantiate(component);
                    copy.name = component.name;
                    spaceProfile.components.Add(copy);
                }
            }

            VisualEnvironment visual;
            // Each needed component is reused from the copy when present, or added with no
            // parameters overridden, so the overrides below apply either way.
            if (!spaceProfile.TryGet(out visual))
            {
                visual = spaceProfile.Add<VisualEnvironment>(false);
            }
            // The sky type becomes HDRI only when the copied profile had an HDRISky; otherwise
            // hdri stays null and the copied sky type is kept.
            if (spaceProfile.TryGet(out hdri))
            {
                visual.skyType.Override((int)SkyType.HDRI);
            }

            visual.cloudType.Override((int)CloudType.None);

            VolumetricClouds clouds;
            if (!spaceProfile.TryGet(out clouds))
            {
                clouds = spaceProfile.Add<VolumetricClouds>(false);
            }
            clouds.enable.Override(false);

            // Push the fog far out so it does not wash out the sky.
            Fog fog;
            if (!spaceProfile.TryGet(out fog))
            {
                fog = spaceProfile.Add<Fog>(false);
            }
            fog.meanFreePath.Override(20000f);
            fog.maxFogDistance.Override(20000f);
            // Priority 1000 over 999 lets space win wherever the two volumes set the same fog
            // parameters; both start at weight 0, so nothing changes before Update.
            spaceVolume = MakeVolume("Space", spaceProfile, 1000f);

            cloudProfile = ScriptableObject.CreateInstance<VolumeProfile>();
            Fog cloudFog = cloudProfile.Add<Fog>(false);
            // The cloud volume overrides only fog, with a mean free path of 6000 against space's
            // 20000.
            cloudFog.meanFreePath.Override(6000f);
            cloudFog.maxFogDistance.Override(20000f);
            cloudVolume = MakeVolume("Clouds", cloudProfile, 999f);

            // The sea exists only when the Clouds option is on, and every later use of sea checks
            // it for null.
            if (Plugin.Clouds.Value)
            {
                sea = new CloudSea(cloudBase);
            }

            MakeMoons();
            Plugin.Log.LogInfo("High sky: clouds " + (sea != null ? "on" : "off") + ", " + moons.Count + " moons.");
        }

        private Volume MakeVolume(string name, VolumeProfile profile, float priority)
        {
            // Each volume is a child of root, so destroying root removes it.
            GameObject holder = new GameObject(name);
            holder.transform.SetParent(root.transform, false);
            Volume volume = holder.AddComponent<Volume>();
            volume.isGlobal = true;
            volume.priority = priority;
            volume.weight = 0f;
            volume.sharedProfile = profile;
            return volume;
        }

        private void MakeMoons()
        {
            StartOfRound start = StartOfRound.Instance;
            // Without a round instance or level list, moons stays empty and every moon loop does
            // nothing.
            if (start == null || start.levels == null)
            {
                return;
            }

            SelectableLevel current = start.currentLevel;
            int shown = 0;
            foreach (SelectableLevel level in start.levels)
            {
                if (level == null)
                {
                    continue;
                }

                bool hereNow = level == current;
                bool hidden;
                bool locked;
                MoonCompat.State(level, out hidden, out locked);
                // The current level is always kept. Other levels are skipped when MoonCompat marks
                // them hidden, or once MaxMoons distant moons are placed.
                if (!hereNow && (hidden || shown >= Plugin.MaxMoons.Value))
                {
                    continue;
                }

                Moon moon = MakeMoon(level, hereNow);
                // A failed or empty build is skipped without using up a slot in shown.
                if (moon == null)
                {
                    continue;
                }

                moon.Locked = locked;
                if (hereNow)
                {
                    // Straight below the eye; its Angle is set each frame in Update.
                    moon.Direction = Vector3.down;
                }
                else
                {
                    // Spread around the sky, low and high, each a few degrees across.
                    float azimuth = shown * 137.5f + 25f;
                    // shown 0 to 4 give azimuths of 25, 162.5, 300, 437.5 and 575 degrees, and
                    // elevations of 12, 25, 38, 51 and then 12 again.
                    float elevation = 12f + (shown % 4) * 13f;
                    // Euler rotates forward downward for positive x, so the negative elevation
                    // lifts the direction above the horizon.
                    moon.Direction = Quaternion.Euler(-elevation, azimuth, 0f) * Vector3.forward;
                    // levelID × 7 mod 5 picks a step from 0 to 4 for non-negative IDs, giving 1.6
                    // to 4.0 degrees; for example, levelID 3 gives 21 mod 5 = 1, so 2.2 degrees.
                    moon.Angle = (1.6f + (level.levelID * 7 % 5) * 0.6f) * Mathf.Deg2Rad;
                    shown++;
                }

                moons.Add(moon);
            }
        }

        // The planet prefab, so it is the real thing; a sphere for one that has
        // no prefab wired up.
        private Moon MakeMoon(SelectableLevel level, bool current)
        {
            try
            {
                // The wrapper carries position, scale and visibility, while the model beneath it
                // is offset so that its middle sits on the wrapper's pivot.
                Transform wrapper = new GameObject("Moon " + level.PlanetName).transform;
                wrapper.SetParent(root.transform, false);
                GameObject instance;
                if (level.planetPrefab != null)
                {
                    instance = UnityEngine.Object.Instantiate(level.planetPrefab, wrapper);
                }
                else
                {
                    instance = GameObject.CreatePrimitive(PrimitiveType.Sphere);
                    instance.transform.SetParent(wrapper, false);
                    // The fallback sphere is tinted from the name's hash and self-lit through
                    // Gfx.Solid; its material is tracked so Destroy frees it.
                    int hash = (level.PlanetName ?? "").GetHashCode();
                    Color colour = Color.HSVToRGB((Mathf.Abs(hash % 360)) / 360f, 0.45f, 0.75f);
                    Material material = Gfx.Solid(colour, 0f, 0.3f, 0.15f);
                    moonMaterials.Add(material);
                    instance.GetComponent<Renderer>().sharedMaterial = material;
                }

                instance.transform.localPosition = Vector3.zero;
                instance.transform.localRotation = Quaternion.identity;
                // Colliders are removed and sounds silenced, so the copy neither blocks anything
                // nor plays audio.
                foreach (Collider collider in instance.GetComponentsInChildren<Collider>(true))
                {
                    UnityEngine.Object.Destroy(collider);
                }

                foreach (AudioSource sound in instance.GetComponentsInChildren<AudioSource>(true))
                {
                    sound.enabled = false;
                }

                foreach (Transform part in instance.GetComponentsInChildren<Transform>(true))
                {
                    // Layer 0 is Unity's Default layer, whatever layer the prefab used.
                    part.gameObject.layer = 0;
                }

                // The model is switched on here and the wrapper off at the end, so later
                // visibility depends on the wrapper alone.
                instance.SetActive(true);

                Renderer[] renderers = instance.GetComponentsInChildren<Renderer>(true);
                // Nothing to draw or measure, so the wrapper and everything under it is removed.
                if (renderers.Length == 0)
                {
                    UnityEngine.Object.Destroy(wrapper.gameObject);
                    return null;
                }

                // Some moons are modelled off the middle of their own group, not on it.
                Bounds combined = renderers[0].bounds;
                foreach (Renderer renderer in renderers)
                {
                    // Renderer.materials returns per-renderer copies, which are collected so
                    // Destroy can free them; the prefab's shared materials stay untouched.
                    combined.Encapsulate(renderer.bounds);
                    renderer.shadowCastingMode = ShadowCastingMode.Off;
                    foreach (Material material in renderer.materials)
                    {
                        moonMaterials.Add(material);
                        // The colour texture is reused as the emissive map, tinted by the base
                        // colour times MoonGlow, so the moon glows in its own colours; for
                        // example, MoonGlow 0.5 with a white tint gives half-strength emission.
                        Texture texture = material.HasProperty("_BaseColorMap") ? material.GetTexture("_BaseColorMap") : null;
                        if (texture == null && material.HasProperty("_MainTex"))
                        {
                            texture = material.GetTexture("_MainTex");
                        }

                        Color tint = material.HasProperty("_BaseColor") ? material.GetColor("_BaseColor") : Color.white;
                        if (texture != null && material.HasProperty("_EmissiveColorMap"))
                        {
                            material.SetTexture("_EmissiveColorMap", texture);
                            material.EnableKeyword("_EMISSIVE_COLOR_MAP");
                        }

                        if (material.HasProperty("_EmissiveColor"))
                        {
                            material.SetColor("_EmissiveColor", tint * Plugin.MoonGlow.Value);
                        }

                        if (material.HasProperty("_EmissiveExposureWeight"))
                        {
                            material.SetFloat("_EmissiveExposureWeight", 0f);
                        }

                        if (material.HasProperty("_UseEmissiveIntensity"))
                        {
                            material.SetFloat("_UseEmissiveIntensity", 0f);
                        }
                    }
                }

                // Centre the whole of it, not one part of it, before sizing it.
                instance.transform.localPosition = -combined.center;

                Moon moon = new Moon();
                moon.Name = level.PlanetName;
                moon.Level = level;
                moon.Wrapper = wrapper;
                // Floored at 0.001 so the scale division in Update cannot divide by zero; a model
                // 4 units across on its widest axis gives 2.
                moon.ModelRadius = Mathf.Max(0.001f, Mathf.Max(combined.extents.x, Mathf.Max(combined.extents.y, combined.extents.z)));
                moon.Current = current;
                wrapper.gameObject.SetActive(false);
                return moon;
            }
            catch (Exception error)
            {
                // A failure drops only this moon; MakeMoons goes on with the next level.
                Plugin.Log.LogWarning("Could not show moon " + level.PlanetName + ": " + error.Message);
                return null;
            }
        }

        internal float FarClip(float normalFar)
        {
            // Returns the override chosen by the last Update, or normalFar when farClip is 0.
            return farClip > 0f ? farClip : normalFar;
        }

        internal void Update(Vector3 eye, float normalFar)
        {
            bool abovePlanet = eye.y > planetStart;
            // Ramps over 150 starting 100 below cloudBase: at cloudBase the weight is 100/150,
            // about 0.67, and it is full 50 above.
            cloudVolume.weight = Mathf.Clamp01((eye.y - (cloudBase - 100f)) / 150f);
            spaceVolume.weight = Mathf.Clamp01((eye.y - spaceStart) / SpaceFade);
            if (hdri != null && spaceVolume.weight > 0f)
            {
                // Turns the copied sky 0.3 degrees per second while space shows, wrapped into 0 to
                // 360.
                hdri.rotation.value = Mathf.Repeat(hdri.rotation.value + Time.deltaTime * 0.3f, 360f);
            }

            if (sea != null)
            {
                // The sea is asked to show only while the eye is below planetStart.
                sea.Update(eye, !abovePlanet);
            }

            // Only go as far as the clouds so long as they are shown, so the
            // normal view at a low moon is left alone.
            if (abovePlanet)
            {
                farClip = 350f;
            }
            else if (sea != null && sea.Visible)
            {
                // Never nearer than normalFar, so showing the sea can only lengthen the view.
                farClip = Mathf.Max(normalFar, sea.FarClip);
            }
            else
            {
                farClip = 0f;
            }

            // Every moon sits just inside the far plane, so none is culled.
            float away = FarClip(normalFar);
            // For example, the 350 used above the planet puts moons at 297.5.
            distance = away * 0.85f;

            // The current moon shows above the planet height, the others once
            // space shows; each is sized to its apparent angle.
            bool space = spaceVolume.weight > 0.05f;
            foreach (Moon moon in moons)
            {
                bool visible = moon.Current ? abovePlanet : space;
                // SetActive is called only when the state changes.
                if (moon.Wrapper.gameObject.activeSelf != visible)
                {
                    moon.Wrapper.gameObject.SetActive(visible);
                }

                if (!visible)
                {
                    continue;
                }

                if (moon.Current)
                {
                    // radius grows from 0.08 by PlanetShrink per unit of height above planetStart,
                    // and asin(1/(1+radius)) is the angular radius of a unit sphere seen from
                    // 1+radius away. At planetStart that is asin(1/1.08), about 68 degrees; with
                    // PlanetShrink 0.01 and the eye 100 higher, about 29 degrees.
                    float radius = 0.08f + (eye.y - planetStart) * Plugin.PlanetShrink.Value;
                    moon.Angle = Mathf.Asin(1f / (1f + radius));
                }

                // The world radius that subtends Angle at this distance; for example, 2.2 degrees
                // at 297.5 gives about 11.4.
                float size = distance * Mathf.Sin(moon.Angle);
                // The wrapper scales the centred model to the size wanted.
                moon.Wrapper.position = eye + moon.Direction * distance;
                moon.Wrapper.localScale = Vector3.one * (size / moon.ModelRadius);
            }
        }

        // How opaque the flat colour over the whole view should be.
        internal float Veil(Vector3 eye, out Color color)
        {
            // Each band is checked in turn and the most opaque one wins; with none in range, alpha
            // is 0 and color stays black.
            color = Color.black;
            float alpha = 0f;
            if (sea != null)
            {
                // The cloud band centres 3 above cloudBase and is checked only when the sea
                // exists.
                Consider(eye.y, cloudBase + 3f, 35f, new Color(0.9f, 0.92f, 0.95f), ref alpha, ref color);
            }

            Consider(eye.y, spaceStart, 45f, new Color(0.02f, 0.03f, 0.08f), ref alpha, ref color);
            Consider(eye.y, planetStart, 60f, new Color(0.02f, 0.03f, 0.08f), ref alpha, ref color);
            return alpha;
        }

        private static void Consider(float height, float at, float band, Color tint, ref float best, ref Color color)
        {
            // fade falls linearly from 1 at the band's centre to 0 at band away, and SmoothStep
            // maps it to at most 0.92. For example, 17.5 from the cloud centre with band 35 gives
            // fade 0.5 and alpha 0.46.
            float fade = 1f - Mathf.Abs(height - at) / band;
            if (fade <= 0f)
            {
                return;
            }

            float alpha = Mathf.SmoothStep(0f, 0.92f, fade);
            // On a tie the earlier band keeps its colour.
            if (alpha <= best)
            {
                return;
            }

            best = alpha;
            color = tint;
        }

        // A direction for one of the moons that is not the one the camera is at.
        internal bool DistantMoon(int index, out Vector3 direction, out string name)
        {
            direction = Vector3.zero;
            name = null;
            // index counts only non-current moons in list order. Past the end, the method returns
            // false with a zero direction and a null name.
            int seen = 0;
            foreach (Moon moon in moons)
            {
                if (moon.Current)
                {
                    continue;
                }

                if (seen++ == index)
                {
                    direction = moon.Direction;
                    name = moon.Name;
                    return true;
                }
            }

            return false;
        }

        internal string Describe()
        {
            int shown = 0;
            foreach (Moon moon in moons)
            {
                // Counts the moons left active by the last Update.
                if (moon.Wrapper.gameObject.activeSelf)
                {
                    shown++;
                }
            }

            return "cloud sea " + (sea == null ? "off" : sea.Visible ? "shown" : "hidden") + ", space " + spaceVolume.weight.ToString("0.00") + (spaceSource != null ? "" : " (no ShipWindows sky)") + ", moons shown " + shown + "/" + moons.Count;
        }

        // The name of the moon the camera is looking at, from where it is.
        internal string MoonAt(Vector3 eye, Vector3 direction)
        {
            Moon moon = Pick(eye, direction);
            return moon == null ? null : moon.Name;
        }

        internal SelectableLevel LevelAt(Vector3 eye, Vector3 direction)
        {
            Moon moon = Pick(eye, direction);
            // MoonAt can name the current moon, but LevelAt never returns it.
            return moon == null || moon.Current ? null : moon.Level;
        }

        private Moon Pick(Vector3 eye, Vector3 direction)
        {
            Moon best = null;
            float bestAngle = float.MaxValue;
            foreach (Moon moon in moons)
            {
                if (!moon.Wrapper.gameObject.activeSelf)
                {
                    continue;
                }

                // Keeps the active moon nearest the view ray in angle if that angle is within its
                // angular radius plus 1.5 degrees; a 2.2 degree moon is hit up to 3.7 degrees off
                // the ray. Positions are those set by the last Update.
                float angle = Vector3.Angle(direction, moon.Wrapper.position - eye) * Mathf.Deg2Rad;
                if (angle < moon.Angle + 1.5f * Mathf.Deg2Rad && angle < bestAngle)
                {
                    best = moon;
                    bestAngle = angle;
                }
            }

            return best;
        }

        internal void Destroy()
        {
            if (sea != null)
            {
                sea.Destroy();
            }

            // Moon materials are freed before root goes; the volume profiles and their component
            // copies are ScriptableObjects outside the hierarchy, so they are destroyed one by
            // one. The static spaceSource is left as it is, so a later HighSky can copy it again.
            foreach (Material material in moonMaterials)
            {
                UnityEngine.Object.Destroy(material);
            }

            UnityEngine.Object.Destroy(root);
            foreach (VolumeProfile profile in new VolumeProfile[] { spaceProfile, cloudProfile })
            {
                foreach (VolumeComponent component in profile.components)
                {
                    UnityEngine.Object.Destroy(component);
                }

                UnityEngine.Object.Destroy(profile);
            }
        }

        // The ShipWindows universe volume, which the space view is made of.
        // Takes a loaded ship_window bundle or opens it from a plugins folder.
        private static void FindSpace()
        {
            if (searched)
            {
                return;
            }

            searched = true;
            try
            {
                AssetBundle bundle = null;
                // A loaded bundle named ship_window is reused; if several match, the last one
                // wins.
                foreach (AssetBundle loaded in AssetBundle.GetAllLoadedAssetBundles())
                {
                    if (loaded != null && loaded.name == "ship_window")
                    {
                        bundle = loaded;
                    }
                }

                if (bundle == null)
                {
                    // Otherwise the bundle is looked for on disk and loaded, and it is not
                    // unloaded here.
                    string path = BundlePath();
                    if (path == null)
                    {
                        Plugin.Log.LogWarning("ShipWindows (ship_window) not found, so there is no space sky. Set SpaceBundle in the config.");
                        return;
                    }

                    bundle = AssetBundle.LoadFromFile(path);
                    Plugin.Log.LogInfo("Space sky bundle: " + path);
                }

                if (bundle == null)
                {
                    return;
                }

                GameObject prefab = bundle.LoadAsset<GameObject>(UniversePrefab);
                if (prefab == null)
                {
                    // Asset names in a bundle are lower-case, hence the lower-case suffix.
                    foreach (string name in bundle.GetAllAssetNames())
                    {
                        if (name.EndsWith("universevolume.prefab"))
                        {
                            prefab = bundle.LoadAsset<GameObject>(name);
                        }
                    }
                }

                // Only the first Volume found in the prefab is used, and only when it has a shared
                // profile.
                Volume volume = prefab != null ? prefab.GetComponentInChildren<Volume>(true) : null;
                if (volume != null && volume.sharedProfile != null)
                {
                    spaceSource = volume.sharedProfile;
                    List<string> components = new List<string>();
                    foreach (VolumeComponent component in spaceSource.components)
                    {
                        if (component != null)
                        {
                            components.Add(component.GetType().Name);
                        }
                    }

                    Plugin.Log.LogInfo("Space sky: " + prefab.name + " (" + string.Join(", ", components.ToArray()) + ")");
                }
                else
                {
                    Plugin.Log.LogWarning("No space sky in the ShipWindows bundle. Its assets: " + string.Join(", ", bundle.GetAllAssetNames()));
                }
            }
            catch (Exception error)
            {
                // Any failure leaves spaceSource null, and since searched is already set the
                // search is not retried; the space volume then holds only the components the
                // constructor adds.
                Plugin.Log.LogWarning("Loading the space sky failed: " + error);
            }
        }

        private static string BundlePath()
        {
            // A configured file that exists wins. Otherwise the BepInEx plugins folder comes
            // first, then each profile's plugins folder under the two mod-manager roots in the
            // roaming application data folder.
            string configured = Plugin.SpaceBundle.Value;
            if (!string.IsNullOrEmpty(configured) && File.Exists(configured))
            {
                return configured;
            }

            List<string> folders = new List<string>();
            folders.Add(BepInEx.Paths.PluginPath);
            string appData = Environment.GetFolderPath(Environment.SpecialFolder.ApplicationData);
            foreach (string manager in new string[] { "Thunderstore Mod Manager\\DataFolder\\LethalCompany\\profiles", "r2modmanPlus-local\\LethalCompany\\profiles" })
            {
                string root = Path.Combine(appData, manager);
                if (!Directory.Exists(root))
                {
                    continue;
                }

                foreach (string profile in Directory.GetDirectories(root))
                {
                    folders.Add(Path.Combine(profile, "BepInEx\\plugins"));
                }
            }

            foreach (string folder in folders)
            {
                if (!Directory.Exists(folder))
                {
                    continue;
                }

                // Checked in folder order; the first matching folder holding a ship_window file
                // wins.
                foreach (string mod in Directory.GetDirectories(folder, "*ShipWindows*"))
                {
                    string candidate = Path.Combine(mod, "ship_window");
                    if (File.Exists(candidate))
                    {
                        return candidate;
                    }
                }
            }

            return null;
        }
    }
}
