using System.Collections.Generic;
using UnityEngine;
using UnityEngine.Rendering;

namespace JetCheatMod
{
    // The jet: a smooth body (hand-made mesh with taper, intakes, a glass
    // bubble canopy) in outside view, and a detailed instrument panel with a centre
    // stick and throttle in the first person cockpit.
    internal sealed class JetModel
    {
        internal GameObject Root;
        internal Transform[] Muzzles;
        internal GameObject[] MuzzleFlashes;
        internal Transform Flame;               // first engine's flame
        internal Vector3 FlameScale;
        internal Transform[] Flames;            // one flame per engine
        internal Vector3[] FlameBases;          // local nozzle position of each engine
        internal Transform StickPivot;          // the control stick
        internal Transform ThrottlePivot;       // the throttle lever
        internal Transform CockpitWalkie;       // the walkie-talkie, hanging
        // Where the eye sits inside the cockpit, in model space
        internal Vector3 CockpitEye = new Vector3(0, 1.44f, 1.95f);

        // Where the walkie hangs, relative to the cockpit's eye point
        static readonly Vector3 WalkieHook = new Vector3(0.2f, 0.34f, 0.44f);

        /// <summary>
        /// There are always three slots. They stay null when no cockpit is built.
        /// </summary>
        internal Renderer[] Screens = new Renderer[3];

        private bool firstPerson;
        private Material body, dark, accent, glass, glow, flash;
        private Material panel, console, frame, grip, metal, green, amber, red, blue, white;
        /// <summary>
        /// These three lists are what SetView shows or hides. A renderer in none of them is always
        /// visible while its object is active.
        /// </summary>
        private readonly List<Renderer> outside = new List<Renderer>();
        private readonly List<Renderer> canopy = new List<Renderer>();
        private readonly List<Renderer> inside = new List<Renderer>();
        /// <summary>
        /// The blinker lists hold objects that Animate toggles on and off in pilot view.
        /// </summary>
        private readonly List<GameObject> slowBlinkers = new List<GameObject>();
        private readonly List<GameObject> fastBlinkers = new List<GameObject>();
        /// <summary>
        /// These are the runtime assets this model owns and frees in Destroy.
        /// </summary>
        private readonly List<Material> materials = new List<Material>();
        private readonly List<Mesh> meshes = new List<Mesh>();
        private readonly List<Texture2D> textures = new List<Texture2D>();

        // One material per part of a custom cockpit.
        private readonly Dictionary<string, Material> cockpitMaterials = new Dictionary<string, Material>();

        /// <summary>
        /// The default build includes the cockpit.
        /// </summary>
        internal static JetModel Build()
        {
            return Build(true);
        }

        // Without a cockpit only the outside is built
        internal static JetModel Build(bool cockpit)
        {
            // Materials come first, because every part below is given one as it is made.
            JetModel model = new JetModel();
            model.MakeMaterials();
            model.Root = new GameObject("CheatJet");
            model.MakeOutside();
            if (cockpit)
            {
                // A custom cockpit needs both its mesh and its screen quads. Otherwise the
                // built-in one is made, with an Eye point at CockpitEye so the walkie hangs from
                // the same place in either case.
                if (CustomAssets.CockpitMesh != null && CustomAssets.CockpitScreens != null) model.MakeCustomCockpit();
                else
                {
                    model.MakeCockpit();
                    Transform eye = new GameObject("Eye").transform;
                    eye.SetParent(model.Root.transform, false);
                    eye.localPosition = model.CockpitEye;
                    model.MakeWalkie(eye);
                }
            }
            return model;
        }

        private void MakeCustomCockpit()
        {
            Transform cockpit = new GameObject("Cockpit").transform;
            cockpit.SetParent(Root.transform, false);
            cockpit.localPosition = CockpitEye;

            // This mesh belongs to CustomAssets and is never added to meshes, so Destroy leaves it
            // alone.
            Mesh shell = CustomAssets.CockpitMesh;
            // There is always at least one material slot, even for a mesh that reports no
            // submeshes. Slots beyond the named parts get the empty name, so they all share one
            // cached material.
            Material[] paint = new Material[Mathf.Max(1, shell.subMeshCount)];
            for (int p = 0; p < paint.Length; p++)
            {
                string part = p < CustomAssets.CockpitParts.Count ? CustomAssets.CockpitParts[p].ToLowerInvariant() : "";
                // Parts named "default" take the "placards" textures.
                paint[p] = CockpitMaterial(part.Contains("default") ? "placards" : part);
            }

            // The stick and the throttle share the "center" part's material.
            Material moving = CockpitMaterial("center");

            GameObject shellObject = new GameObject("Shell");
            shellObject.transform.SetParent(cockpit, false);
            shellObject.AddComponent<MeshFilter>().sharedMesh = shell;
            MeshRenderer shellRenderer = shellObject.AddComponent<MeshRenderer>();
            shellRenderer.sharedMaterials = paint;
            shellRenderer.shadowCastingMode = ShadowCastingMode.Off;
            inside.Add(shellRenderer);

            MakeWalkie(cockpit);

            StickPivot = MovingPart(cockpit, "Stick", CustomAssets.StickPivot, CustomAssets.CockpitStick, moving);
            ThrottlePivot = MovingPart(cockpit, "Throttle", CustomAssets.ThrottlePivot, CustomAssets.CockpitThrottle, moving);

            // CockpitScreens must hold at least three quads, each with at least centre, across and
            // up.
            for (int s = 0; s < 3; s++)
            {
                Vector3[] quad = CustomAssets.CockpitScreens[s];
                GameObject screen = new GameObject("Screen" + s);
                screen.transform.SetParent(cockpit, false);
                // The screen mesh is made here, so it is kept and freed by Destroy.
                screen.AddComponent<MeshFilter>().sharedMesh = Keep(ScreenMesh(quad[0], quad[1], quad[2]));
                MeshRenderer renderer = screen.AddComponent<MeshRenderer>();
                renderer.sharedMaterial = panel;
                renderer.shadowCastingMode = ShadowCastingMode.Off;
                inside.Add(renderer);
                Screens[s] = renderer;
            }
        }

        // The cockpit's walkie, hanging on a short cord from the roof.
        // It starts hidden.
        private void MakeWalkie(Transform cockpit)
        {
            // With no Walkie instance, CockpitWalkie stays null, and ShowWalkie then does nothing.
            if (Walkie.Instance == null) return;
            Transform hanger = new GameObject("WalkieHanger").transform;
            hanger.SetParent(cockpit, false);
            hanger.localPosition = WalkieHook;

            GameObject cord = GameObject.CreatePrimitive(PrimitiveType.Cube);
            Object.DestroyImmediate(cord.GetComponent<Collider>());
            cord.transform.SetParent(hanger, false);
            cord.transform.localPosition = new Vector3(0f, -0.03f, 0f);
            cord.transform.localScale = new Vector3(0.008f, 0.06f, 0.008f);
            cord.GetComponent<Renderer>().sharedMaterial = grip;

            GameObject model = Walkie.Instance.MakeCockpitWalkie(hanger);
            model.transform.localPosition = new Vector3(0f, -0.15f, 0f);
            model.transform.localRotation = Quaternion.Euler(0f, 180f, 0f);
            // The true includes renderers under inactive children. These go in the inside list so
            // SetView hides the cord and the walkie with the rest of the cockpit in outside view.
            foreach (Renderer r in hanger.GetComponentsInChildren<Renderer>(true)) inside.Add(r);

            // The walkie is hidden until ShowWalkie turns it on, and being in the inside list it
            // also needs the pilot view to be seen. Both conditions must hold.
            hanger.gameObject.SetActive(false);
            CockpitWalkie = hanger;
        }

        // Shows or hides it, and makes it rock while it is there
        internal void ShowWalkie(bool on, float time)
        {
            if (CockpitWalkie == null) return;
            // SetActive is called only when the state changes, since this runs every frame.
            if (CockpitWalkie.gameObject.activeSelf != on) CockpitWalkie.gameObject.SetActive(on);
            // Each axis swings at its own rate, so the sway doesn't repeat quickly. Pitch swings
            // ±6° at 2.1 rad/s (about a 3 s period), yaw ±12° at 0.7 rad/s (about 9 s), and roll
            // ±8° at 1.6 rad/s (about 3.9 s).
            if (on) CockpitWalkie.localRotation = Quaternion.Euler(
                Mathf.Sin(time * 2.1f) * 6f, Mathf.Sin(time * 0.7f) * 12f, Mathf.Sin(time * 1.6f) * 8f);
        }

        // The pack's own material for one part of its cockpit.
        private Material CockpitMaterial(string part)
        {
            Material material;
            // The cache is keyed by part name, so repeated names build one material. Only new
            // materials are kept; the console fallback already is.
            if (cockpitMaterials.TryGetValue(part, out material)) return material;
            Texture2D albedo = CustomAssets.CockpitTexture(part, "albedo");
            material = albedo != null
                ? Keep(Gfx.Painted(albedo, null, CustomAssets.CockpitTexture(part, "mask"),
                                   CustomAssets.CockpitTexture(part, "emissive"), 1.5f))
                : console;
            cockpitMaterials[part] = material;
            return material;
        }

        private Transform MovingPart(Transform parent, string name, Vector3 pivot, Mesh mesh, Material material)
        {
            Transform hand = new GameObject(name).transform;
            hand.SetParent(parent, false);
            hand.localPosition = pivot;
            // Without a mesh the pivot still exists, so Animate can rotate it without a null
            // check.
            if (mesh != null)
            {
                GameObject part = new GameObject(name + "Mesh");
                part.transform.SetParent(hand, false);
                part.AddComponent<MeshFilter>().sharedMesh = mesh;
                MeshRenderer renderer = part.AddComponent<MeshRenderer>();
                renderer.sharedMaterial = material;
                renderer.shadowCastingMode = ShadowCastingMode.Off;
                inside.Add(renderer);
            }
            return hand;
        }

        // Four corners straight into a mesh: centre plus along-the-screen and up-the-
        // screen, slightly off the plane so it never flickers against it.
        private static Mesh ScreenMesh(Vector3 centre, Vector3 across, Vector3 up)
        {
            // Corners are in cockpit space, whose origin is the eye, so this moves the quad 2 mm
            // toward the eye. A centre at the origin normalizes to zero and gets no offset.
            Vector3 towards = -centre.normalized * 0.002f;
            Vector3 c = centre + towards;
            Vector3 right = across / 2f, top = up / 2f;
            // The guard stops a zero-height quad from dividing by zero.
            float widthOverHeight = across.magnitude / Mathf.Max(0.0001f, up.magnitude);

            // Widen the texture range along the larger direction rather than stretching
            float u0 = 0f, u1 = 1f, v0 = 0f, v1 = 1f;
            // For example, across 0.4 and up 0.2 give a ratio of 2, so u runs from -0.5 to 1.5.
            // The image then fills the middle half of the width at its own aspect. A ratio of 0.5
            // likewise gives v from -0.5 to 1.5.
            if (widthOverHeight > 1f) { u0 = 0.5f - widthOverHeight / 2f; u1 = 0.5f + widthOverHeight / 2f; }
            else { v0 = 0.5f - 0.5f / widthOverHeight; v1 = 0.5f + 0.5f / widthOverHeight; }

            Mesh mesh = new Mesh();
            mesh.vertices = new Vector3[] { c - right - top, c + right - top, c + right + top, c - right + top };
            mesh.uv = new Vector2[] { new Vector2(u0, v0), new Vector2(u1, v0), new Vector2(u1, v1), new Vector2(u0, v1) };
            // This winding faces the side from which across points right and up points up.
            // Swapping either vector turns the front face away from the eye.
            mesh.triangles = new int[] { 0, 3, 2, 0, 2, 1 };
            mesh.RecalculateNormals();
            mesh.RecalculateBounds();
            return mesh;
        }

        /// <summary>
        /// Everything passed through Keep is destroyed by Destroy, and nothing else made here is.
        /// </summary>
        private Material Keep(Material material) { materials.Add(material); return material; }

        private void MakeMaterials()
        {
            body = Keep(Gfx.Solid(new Color(0.58f, 0.63f, 0.68f), 0.55f, 0.6f));
            dark = Keep(Gfx.Solid(new Color(0.13f, 0.14f, 0.16f), 0.4f, 0.45f));
            accent = Keep(Gfx.Solid(new Color(0.8f, 0.09f, 0.06f), 0.2f, 0.55f));
            glass = Keep(Gfx.Solid(new Color(0.06f, 0.08f, 0.12f), 0.3f, 0.97f));
            glow = Keep(Gfx.Glow(new Color(1f, 0.45f, 0.1f), 6f));
            flash = Keep(Gfx.Glow(new Color(1f, 0.85f, 0.4f), 10f));
            panel = Keep(Gfx.Solid(new Color(0.1f, 0.11f, 0.12f), 0.2f, 0.35f, 0.035f));
            console = Keep(Gfx.Solid(new Color(0.17f, 0.18f, 0.2f), 0.25f, 0.4f, 0.035f));
            frame = Keep(Gfx.Solid(new Color(0.07f, 0.075f, 0.085f), 0.5f, 0.5f, 0.02f));
            grip = Keep(Gfx.Solid(new Color(0.04f, 0.04f, 0.045f), 0f, 0.25f, 0.015f));
            metal = Keep(Gfx.Solid(new Color(0.45f, 0.47f, 0.5f), 0.9f, 0.7f, 0.03f));
            green = Keep(Gfx.Glow(new Color(0.2f, 1f, 0.35f), 2.5f));
            amber = Keep(Gfx.Glow(new Color(1f, 0.6f, 0.1f), 2.5f));
            red = Keep(Gfx.Glow(new Color(1f, 0.12f, 0.08f), 2.5f));
            blue = Keep(Gfx.Glow(new Color(0.25f, 0.55f, 1f), 2.5f));
            white = Keep(Gfx.Glow(new Color(0.9f, 0.92f, 1f), 1.5f));
        }

        private void MakeOutside()
        {
            Transform root = Root.transform;

            if (CustomAssets.JetMesh != null) MakeCustomOutside(root);
            else MakeSmoothOutside(root);

            // One flame per engine: a custom model names its own engines.
            // Without them there is a single one at the tail.
            bool custom = CustomAssets.JetMesh != null && CustomAssets.Engines.Count > 0;
            // The default single nozzle is at z -5.4. The ToArray copy means later changes to
            // Engines don't move these flames.
            FlameBases = custom ? CustomAssets.Engines.ToArray() : new Vector3[] { new Vector3(0f, 0f, -5.4f) };

            // Widen the flames when told to
            float width = custom && CustomAssets.FlameWidth > 0f ? CustomAssets.FlameWidth : 0.6f;
            // For example, width 0.6 gives (0.6, 1.2, 0.522). Width 1.2 keeps the length at 1.2,
            // since the factor is clamped at 1. Width 0.3 clamps the factor to 0.6, so the length
            // becomes 0.72. Narrow flames shorten down to 60%, and wide ones never grow longer.
            FlameScale = new Vector3(width, 1.2f * Mathf.Clamp(width / 0.6f, 0.6f, 1f), width * 0.87f);

            Flames = new Transform[FlameBases.Length];
            for (int i = 0; i < Flames.Length; i++)
            {
                // A Unity capsule is 2 units tall at scale 1. Moving it back by scale.y therefore
                // puts its front tip at the nozzle. SetFlames keeps the same rule when stretching.
                Flames[i] = Part(root, outside, PrimitiveType.Capsule, FlameBases[i] + Vector3.back * FlameScale.y,
                                 new Vector3(90, 0, 0), FlameScale, glow).transform;
                // The inner core is a child of the flame, so it stretches and hides with it.
                Part(Flames[i], outside, PrimitiveType.Capsule, new Vector3(0, 0.3f, 0), Vector3.zero,
                     new Vector3(0.55f, 0.6f, 0.55f), flash);
            }
            // Flame is the first engine's flame, for callers that handle only one.
            Flame = Flames[0];

            // One gun with its muzzle flash on each side
            Muzzles = new Transform[2];
            MuzzleFlashes = new GameObject[2];
            for (int m = 0; m < 2; m++)
            {
                float side = m == 0 ? -1.6f : 1.6f;
                // A custom model gets no gun barrels, but the muzzles and flashes sit in the same
                // places either way.
                if (CustomAssets.JetMesh == null)
                    Part(root, outside, PrimitiveType.Cylinder, new Vector3(side, -0.2f, 1.15f), new Vector3(90, 0, 0),
                         new Vector3(0.09f, 0.5f, 0.09f), dark);
                Muzzles[m] = new GameObject("Muzzle").transform;
                Muzzles[m].SetParent(root, false);
                Muzzles[m].localPosition = new Vector3(side, -0.2f, 1.7f);
                // The flash is in no renderer list, so SetView never touches it. Only SetActive
                // shows it.
                MuzzleFlashes[m] = Part(root, null, PrimitiveType.Sphere, new Vector3(side, -0.2f, 1.95f),
                                        Vector3.zero, new Vector3(0.4f, 0.4f, 0.8f), flash);
                MuzzleFlashes[m].SetActive(false);
            }
        }

        // Primitives could never give the fuselage any shape, so it is described
        // as a list of stations and spun into a mesh.
        private void MakeSmoothOutside(Transform root)
        {
            Texture2D bodyPaint = JetMesh.BodyPaint();
            Texture2D wingPaint = JetMesh.WingPaint();
            textures.Add(bodyPaint); textures.Add(wingPaint);
            Material bodySkin = Keep(Gfx.Painted(bodyPaint, 0.45f, 0.55f));
            Material wingSkin = Keep(Gfx.Painted(wingPaint, 0.45f, 0.55f));

            // Main fuselage, tip to tail.
            JetMesh.Station[] fuselage =
            {
                new JetMesh.Station(6.0f, 0.02f, 0.02f, -0.12f), new JetMesh.Station(5.7f, 0.14f, 0.13f, -0.11f),
                new JetMesh.Station(5.2f, 0.30f, 0.28f, -0.09f), new JetMesh.Station(4.4f, 0.46f, 0.42f, -0.06f),
                new JetMesh.Station(3.5f, 0.57f, 0.52f, -0.03f), new JetMesh.Station(2.6f, 0.64f, 0.58f, 0f),
                new JetMesh.Station(1.6f, 0.80f, 0.60f, 0f),   new JetMesh.Station(0.6f, 1.00f, 0.60f, -0.02f),
                new JetMesh.Station(-0.6f, 1.05f, 0.60f, -0.02f), new JetMesh.Station(-1.8f, 1.00f, 0.58f, 0f),
                new JetMesh.Station(-3.0f, 0.90f, 0.55f, 0f),  new JetMesh.Station(-4.1f, 0.76f, 0.50f, 0f),
                new JetMesh.Station(-4.9f, 0.62f, 0.47f, 0f)
            };
            MeshPart(root, outside, Keep(JetMesh.Body(fuselage, 40, 2.6f)), bodySkin, Vector3.zero, Vector3.zero);

            // Belly chine running under it
            JetMesh.Station[] chine =
            {
                new JetMesh.Station(1.6f, 0.05f, 0.03f, 0.52f), new JetMesh.Station(1.0f, 0.26f, 0.18f, 0.55f),
                new JetMesh.Station(-1.0f, 0.32f, 0.22f, 0.58f), new JetMesh.Station(-3.0f, 0.30f, 0.20f, 0.55f),
                new JetMesh.Station(-4.3f, 0.12f, 0.08f, 0.50f)
            };
            MeshPart(root, outside, Keep(JetMesh.Body(chine, 24, 2.4f)), bodySkin, Vector3.zero, Vector3.zero);

            // Two engine nacelles beside the fuselage, each with a dark cover over its intake.
            Mesh nacelle = Keep(JetMesh.Body(new JetMesh.Station[]
            {
                new JetMesh.Station(2.3f, 0.30f, 0.42f, -0.15f), new JetMesh.Station(1.6f, 0.34f, 0.44f, -0.15f),
                new JetMesh.Station(0f, 0.34f, 0.44f, -0.12f), new JetMesh.Station(-1.6f, 0.18f, 0.28f, -0.05f)
            }, 24, 4f));
            for (int side = -1; side <= 1; side += 2)
            {
                MeshPart(root, outside, nacelle, bodySkin, new Vector3(side * 0.98f, 0, 0), Vector3.zero);
                Part(root, outside, PrimitiveType.Cube, new Vector3(side * 0.98f, -0.15f, 2.31f), Vector3.zero,
                                  new Vector3(0.50f, 0.72f, 0.03f), dark);
            }

            // Bubble canopy in glass, with its frame
            Part(root, canopy, PrimitiveType.Sphere, new Vector3(0f, 0.46f, 2.3f), Vector3.zero,
                                new Vector3(0.9f, 0.66f, 3.3f), glass);
            Part(root, canopy, PrimitiveType.Cube, new Vector3(0f, 0.76f, 1.75f), new Vector3(-12f, 0f, 0f),
                                new Vector3(0.78f, 0.04f, 0.06f), dark);
            Part(root, canopy, PrimitiveType.Cube, new Vector3(0f, 0.7f, 3.15f), new Vector3(20f, 0f, 0f),
                                new Vector3(0.66f, 0.04f, 0.06f), dark);

            // Delta wings with a swept leading edge and a thin trailing edge
            Mesh wing = Keep(JetMesh.Wing(4.6f, 1.1f, 4.4f, 38f, 0.06f, false, 8));
            // The same wing is built mirrored for the left side. The opposite ±2° roll gives both
            // wings the same tilt.
            Mesh wingMirror = Keep(JetMesh.Wing(4.6f, 1.1f, 4.4f, 38f, 0.06f, true, 8));
            MeshPart(root, outside, wing, wingSkin, new Vector3(0.7f, -0.12f, 1.4f), new Vector3(0f, 0f, -2f));
            MeshPart(root, outside, wingMirror, wingSkin, new Vector3(-0.7f, -0.12f, 1.4f), new Vector3(0f, 0f, 2f));

            // Wingtip pods with a coloured nose and crossed fins at the back
            for (int side = -1; side <= 1; side += 2)
            {
                float x = side * 5.17f;
                Part(root, outside, PrimitiveType.Cylinder, new Vector3(x, -0.27f, -2.2f), new Vector3(90f, 0, 0),
                                    new Vector3(0.18f, 1.3f, 0.18f), body);
                Part(root, outside, PrimitiveType.Sphere, new Vector3(x, -0.27f, -0.9f), Vector3.zero,
                     new Vector3(0.18f, 0.18f, 0.45f), accent);
                Part(root, outside, PrimitiveType.Cube, new Vector3(x, -0.27f, -3.35f), new Vector3(0, 0, 45f),
                                    new Vector3(0.45f, 0.03f, 0.3f), dark);
                Part(root, outside, PrimitiveType.Cube, new Vector3(x, -0.27f, -3.35f), new Vector3(0, 0, -45f),
                                    new Vector3(0.45f, 0.03f, 0.3f), dark);
            }

            // Tailplanes
            MeshPart(root, outside, Keep(JetMesh.Wing(2.0f, 0.8f, 2.1f, 40f, 0.05f, false, 5)), wingSkin,
                     new Vector3(0.65f, -0.05f, -3.2f), new Vector3(0f, 0f, -4f));
            MeshPart(root, outside, Keep(JetMesh.Wing(2.0f, 0.8f, 2.1f, 40f, 0.05f, true, 5)), wingSkin,
                     new Vector3(-0.65f, -0.05f, -3.2f), new Vector3(0f, 0f, 4f));

            // Twin fins slanted outwards
            Mesh winglet = Keep(JetMesh.Wing(2.4f, 0.9f, 2.1f, 45f, 0.05f, false, 5));
            // One fin mesh serves both. At 75° and 105° each leans 15° off vertical, away from the
            // other.
            MeshPart(root, outside, winglet, wingSkin, new Vector3(0.55f, 0.4f, -2.5f), new Vector3(0f, 0f, 75f));
            MeshPart(root, outside, winglet, wingSkin, new Vector3(-0.55f, 0.4f, -2.5f), new Vector3(0f, 0f, 105f));

            // Exhaust nozzle and its glow
            MeshPart(root, outside, Keep(JetMesh.Body(new JetMesh.Station[]
            {
                new JetMesh.Station(-4.85f, 0.64f, 0.50f, 0f), new JetMesh.Station(-5.25f, 0.60f, 0.48f, 0f),
                new JetMesh.Station(-5.60f, 0.56f, 0.47f, 0f)
            }, 32, 2.2f)), metal, Vector3.zero, Vector3.zero);
            Part(root, outside, PrimitiveType.Cylinder, new Vector3(0f, 0f, -5.62f), new Vector3(90f, 0, 0),
                                new Vector3(1.0f, 0.02f, 0.86f), glow);
        }

        // A custom model is whatever mesh it comes with, in its own materials and textures.
        private void MakeCustomOutside(Transform root)
        {
            Material skin = CustomAssets.JetTexture != null
                ? Keep(Gfx.Painted(CustomAssets.JetTexture, CustomAssets.JetNormal, CustomAssets.JetMask))
                : body;

            Mesh mesh = CustomAssets.JetMesh;
            Quaternion fix = Quaternion.Euler(CustomAssets.ModelRotation);

            // Size it from its own bounds, turned into how it appears, and centre it
            // on the model point so it sits where the default does.
            Vector3 seen = fix * mesh.bounds.size;
            float widest = Mathf.Max(Mathf.Abs(seen.x), Mathf.Max(Mathf.Abs(seen.y), Mathf.Abs(seen.z)));
            float length = CustomAssets.ModelLength > 0 ? CustomAssets.ModelLength : Plugin.ModelLength.Value;
            float factor = Plugin.ModelScale.Value > 0 ? Plugin.ModelScale.Value : length / Mathf.Max(0.001f, widest);

            GameObject o = new GameObject("CustomJet");
            o.transform.SetParent(root, false);
            o.transform.localRotation = fix;
            o.transform.localScale = Vector3.one * factor;
            // This offsets the turned and scaled bounds centre, so the mesh centre lands on the
            // root origin.
            o.transform.localPosition = -(fix * mesh.bounds.center) * factor;
            o.AddComponent<MeshFilter>().sharedMesh = mesh;
            MeshRenderer r = o.AddComponent<MeshRenderer>();

            // Its own material for each piece the file names, where one is made
            Material[] per = new Material[Mathf.Max(1, mesh.subMeshCount)];
            for (int k = 0; k < per.Length; k++)
            {
                string name = k < CustomAssets.JetParts.Count ? CustomAssets.JetParts[k] : "";
                ObjLoader.Material own;
                CustomAssets.JetMaterials.TryGetValue(name, out own);
                // The glass to look through, in its own glass whatever else the pack paints it
                if (name.ToLowerInvariant().Contains("glass")) per[k] = glass;
                // A material named with no image is just its colour
                else if (own != null && own.Texture == null) per[k] = Keep(Gfx.Solid(own.Color, 0.3f, 0.5f));
                else per[k] = skin;
            }
            r.sharedMaterials = per;
            // The whole custom mesh is one renderer in the canopy list, so all of it is hidden in
            // pilot view, not only the glass.
            canopy.Add(r);
        }

        // A finished piece of body, dressed and registered so the view can show or hide it
        private GameObject MeshPart(Transform parent, List<Renderer> list, Mesh mesh, Material material,
                                    Vector3 position, Vector3 euler)
        {
            GameObject part = new GameObject("Part");
            part.transform.SetParent(parent, false);
            part.transform.localPosition = position;
            part.transform.localRotation = Quaternion.Euler(euler);
            part.AddComponent<MeshFilter>().sharedMesh = mesh;
            MeshRenderer renderer = part.AddComponent<MeshRenderer>();
            renderer.sharedMaterial = material;
            if (list != null) list.Add(renderer);
            return part;
        }

        private Mesh Keep(Mesh mesh) { meshes.Add(mesh); return mesh; }

        private void MakeCockpit()
        {
            Transform root = Root.transform;

            // Instrument panel in front of the seat. Nothing inside casts shadows,
            // so no button, lever or stay throws a stray line across the glass.
            Transform dash = new GameObject("Dash").transform;
            dash.SetParent(root, false);
            dash.localPosition = new Vector3(0, 1.0f, 2.68f);
            dash.localRotation = Quaternion.Euler(16, 0, 0);
            Part(dash, inside, PrimitiveType.Cube, new Vector3(0, 0, 0.04f), Vector3.zero, new Vector3(1.22f, 0.42f, 0.08f), panel);
            Part(dash, inside, PrimitiveType.Cube, new Vector3(0, -0.215f, 0.02f), Vector3.zero, new Vector3(1.22f, 0.02f, 0.06f), metal);

            // Three multifunction displays
            float[] screenX = { -0.4f, 0f, 0.4f };
            float[] screenSize = { 0.3f, 0.34f, 0.3f };
            for (int s = 0; s < 3; s++)
            {
                float x = screenX[s], size = screenSize[s];
                Part(dash, inside, PrimitiveType.Cube, new Vector3(x, 0.01f, -0.004f), Vector3.zero, new Vector3(size + 0.035f, size + 0.035f, 0.012f), frame);
                Screens[s] = Part(dash, inside, PrimitiveType.Quad, new Vector3(x, 0.01f, -0.012f),
                                            Vector3.zero, new Vector3(size, size, 1f), panel).GetComponent<Renderer>();

                // The side screens get a row of buttons under them
                if (s != 1)
                {
                    for (int i = 0; i < 5; i++)
                    {
                        float bx = x - 0.12f + i * 0.06f;
                        Part(dash, inside, PrimitiveType.Cube, new Vector3(bx, -0.175f, -0.008f), Vector3.zero,
                                           new Vector3(0.035f, 0.022f, 0.015f), console);
                        GameObject led = Part(dash, inside, PrimitiveType.Cube, new Vector3(bx, -0.175f, -0.0165f),
                                           Vector3.zero, new Vector3(0.02f, 0.006f, 0.002f), i == 2 ? amber : green);
                        if (i == 4 && s == 0) slowBlinkers.Add(led);
                    }
                }
            }

            // Indicator lights down the right of the panel
            Material[] lamps = { red, amber, green, blue };
            for (int i = 0; i < lamps.Length; i++)
            {
                Part(dash, inside, PrimitiveType.Cube, new Vector3(0.585f, 0.13f - i * 0.065f, -0.006f), Vector3.zero,
                                   new Vector3(0.035f, 0.045f, 0.012f), frame);
                GameObject lamp = Part(dash, inside, PrimitiveType.Cube, new Vector3(0.585f, 0.13f - i * 0.065f, -0.013f),
                                   Vector3.zero, new Vector3(0.025f, 0.035f, 0.002f), lamps[i]);
                if (i == 0) fastBlinkers.Add(lamp);
                if (i == 3) slowBlinkers.Add(lamp);
            }

            // Rotary knobs on the left, each with a wiper
            for (int i = 0; i < 2; i++)
            {
                Vector3 knob = new Vector3(-0.585f, 0.09f - i * 0.12f, -0.006f);
                Part(dash, inside, PrimitiveType.Cylinder, knob, new Vector3(90, 0, 0), new Vector3(0.075f, 0.006f, 0.075f), metal);
                Part(dash, inside, PrimitiveType.Cylinder, knob + new Vector3(0, 0, -0.007f), new Vector3(90, 0, 0),
                                   new Vector3(0.06f, 0.002f, 0.06f), grip);
                Part(dash, inside, PrimitiveType.Cube, knob + new Vector3(0.012f, 0.008f, -0.01f),
                                   new Vector3(0, 0, -40f + i * 70f), new Vector3(0.004f, 0.026f, 0.002f), white);
            }

            // Glare shield over the panel
            Part(root, inside, PrimitiveType.Cube, new Vector3(0, 1.215f, 2.82f), new Vector3(6f, 0, 0), new Vector3(1.26f, 0.04f, 0.32f), frame);
            Part(root, inside, PrimitiveType.Cube, new Vector3(0, 1.2f, 2.655f), Vector3.zero, new Vector3(1.26f, 0.025f, 0.025f), metal);

            // Canopy frame and stays
            for (int side = -1; side <= 1; side += 2)
            {
                Beam(new Vector3(side * 0.66f, 1.2f, 2.95f), new Vector3(side * 0.62f, 2.0f, 2.25f), 0.028f);
                Beam(new Vector3(side * 0.7f, 1.14f, 2.95f), new Vector3(side * 0.7f, 1.1f, 0.8f), 0.05f);
            }
            Beam(new Vector3(-0.62f, 2.0f, 2.25f), new Vector3(0.62f, 2.0f, 2.25f), 0.028f);

            // Housing below the panel
            Part(root, inside, PrimitiveType.Cube, new Vector3(0, 0.55f, 2.8f), Vector3.zero, new Vector3(1.2f, 0.5f, 0.4f), frame);

            // Side consoles with switches and a light on each row
            for (int side = -1; side <= 1; side += 2)
            {
                Part(root, inside, PrimitiveType.Cube, new Vector3(side * 0.53f, 0.93f, 2.35f), Vector3.zero, new Vector3(0.28f, 0.16f, 0.75f), console);
                Part(root, inside, PrimitiveType.Cube, new Vector3(side * 0.53f, 1.012f, 2.35f), Vector3.zero,
                     new Vector3(0.26f, 0.004f, 0.72f), panel);
                for (int row = 0; row < 3; row++)
                {
                    for (int i = 0; i < 3; i++)
                    {
                        // On the left console the innermost switch is dropped on the first two
                        // rows. The throttle box sits at about the same x, at -0.46.
                        if (side < 0 && i == 0 && row < 2) continue;
                        Vector3 at = new Vector3(side * (0.45f + i * 0.07f), 1.02f, 2.55f - row * 0.12f);
                        Part(root, inside, PrimitiveType.Cylinder, at, Vector3.zero, new Vector3(0.025f, 0.008f, 0.025f), metal);
                        // The toggles lean alternately forward and back, like a checkerboard.
                        Part(root, inside, PrimitiveType.Cube, at + new Vector3(0, 0.02f, 0),
                             new Vector3((row + i) % 2 == 0 ? 25f : -25f, 0, 0), new Vector3(0.008f, 0.04f, 0.008f), metal);
                    }
                    GameObject led = Part(root, inside, PrimitiveType.Cube, new Vector3(side * 0.64f, 1.016f, 2.55f - row * 0.12f),
                                          Vector3.zero, new Vector3(0.02f, 0.004f, 0.02f),
                                          row == 0 ? green : (row == 1 ? blue : amber));
                    if (row == 2) slowBlinkers.Add(led);
                }
            }

            // Throttle box on the left with a lever that moves
            ThrottlePivot = new GameObject("Throttle").transform;
            ThrottlePivot.SetParent(root, false);
            ThrottlePivot.localPosition = new Vector3(-0.46f, 1.02f, 2.42f);
            Part(root, inside, PrimitiveType.Cube, new Vector3(-0.46f, 1.016f, 2.42f), Vector3.zero, new Vector3(0.05f, 0.006f, 0.30f), grip);
            Part(ThrottlePivot, inside, PrimitiveType.Cube, new Vector3(0, 0.08f, 0), Vector3.zero, new Vector3(0.03f, 0.16f, 0.03f), metal);
            Part(ThrottlePivot, inside, PrimitiveType.Cube, new Vector3(0.01f, 0.17f, 0), new Vector3(0, 0, -10f), new Vector3(0.07f, 0.05f, 0.11f), grip);
            Part(ThrottlePivot, inside, PrimitiveType.Cube, new Vector3(0.01f, 0.198f, 0.03f), Vector3.zero, new Vector3(0.03f, 0.008f, 0.03f), red);

            // Control stick on a base in the floor, with a grip and trigger on top
            StickPivot = new GameObject("Stick").transform;
            StickPivot.SetParent(root, false);
            StickPivot.localPosition = new Vector3(0, 0.76f, 2.4f);
            Part(root, inside, PrimitiveType.Cylinder, new Vector3(0, 0.76f, 2.4f), Vector3.zero, new Vector3(0.12f, 0.015f, 0.12f), grip);
            Part(StickPivot, inside, PrimitiveType.Cylinder, new Vector3(0, 0.11f, 0), Vector3.zero, new Vector3(0.03f, 0.11f, 0.03f), metal);
            Part(StickPivot, inside, PrimitiveType.Capsule, new Vector3(0, 0.27f, 0.01f), new Vector3(-12f, 0, 0), new Vector3(0.055f, 0.075f, 0.06f), grip);
            Part(StickPivot, inside, PrimitiveType.Sphere, new Vector3(0, 0.335f, 0.02f), Vector3.zero, new Vector3(0.02f, 0.015f, 0.02f), red);
            Part(StickPivot, inside, PrimitiveType.Cube, new Vector3(0, 0.25f, 0.045f), new Vector3(-12f, 0, 0), new Vector3(0.015f, 0.03f, 0.012f), metal);
        }

        /// <summary>
        /// Outside parts stay on in both views. Only the canopy and the inside swap, so the cockpit
        /// never shows in outside view.
        /// </summary>
        internal void SetView(bool pilot)
        {
            firstPerson = pilot;
            foreach (Renderer r in outside) if (r != null) r.enabled = true;
            foreach (Renderer r in canopy) if (r != null) r.enabled = !pilot;
            foreach (Renderer r in inside) if (r != null) r.enabled = pilot;
        }

        internal void EngineOff()
        {
            SetFlames(false, 0f, 1f);
            // MuzzleFlashes is always filled by MakeOutside, so it is not null here.
            foreach (GameObject f in MuzzleFlashes) f.SetActive(false);
        }

        // Every engine's flame at its own nozzle, stretched by length and widened by width.
        internal void SetFlames(bool on, float length, float width)
        {
            // Flames is set in MakeOutside; the guard covers a model built some other way.
            if (Flames == null) return;
            for (int i = 0; i < Flames.Length; i++)
            {
                if (Flames[i] == null) continue;
                if (Flames[i].gameObject.activeSelf != on) Flames[i].gameObject.SetActive(on);
                if (!on) continue;
                Flames[i].localScale = new Vector3(FlameScale.x * width, FlameScale.y * length, FlameScale.z * width);
                // Base plus half the stretched length keeps the flame's front tip on its nozzle at
                // any length.
                Flames[i].localPosition = FlameBases[i] + Vector3.back * (FlameScale.y * length);
            }
        }

        // Each screen shows its own texture.
        internal void SetScreens(Texture2D[] textures)
        {
            // The shorter of the two arrays sets the count, so extra textures are ignored. Each
            // call makes new materials, which stay kept until Destroy.
            for (int i = 0; i < Screens.Length && i < textures.Length; i++)
                Screens[i].sharedMaterial = Keep(Gfx.Screen(textures[i]));
        }

        internal void Animate(Vector2 stick, float throttle, float time)
        {
            // Stick and lights are only seen in pilot view, so they are left alone otherwise.
            if (!firstPerson) return;
            // Stick input of ±1 gives ±14° of pitch and ∓16° of roll.
            StickPivot.localRotation = Quaternion.Euler(stick.y * 14f, 0f, -stick.x * 16f);
            // Lerp clamps, so a throttle of 0 to 1 maps to -35° to 35°, and values outside that
            // range hold at the ends.
            ThrottlePivot.localRotation = Quaternion.Euler(Mathf.Lerp(-35f, 35f, throttle), 0f, 0f);
            // Slow lights change state every 1/1.5 s, about 0.67 s, and fast ones every 0.2 s.
            bool slow = ((int)(time * 1.5f)) % 2 == 0, fast = ((int)(time * 5f)) % 2 == 0;
            foreach (GameObject led in slowBlinkers) led.SetActive(slow);
            foreach (GameObject led in fastBlinkers) led.SetActive(fast);
        }

        private GameObject Part(Transform parent, List<Renderer> list, PrimitiveType type, Vector3 position,
                                Vector3 euler, Vector3 scale, Material material)
        {
            GameObject part = GameObject.CreatePrimitive(type);
            // Collider removal happens at once rather than at frame end, so it never joins a
            // physics step as part of the jet.
            Object.DestroyImmediate(part.GetComponent<Collider>());
            part.transform.SetParent(parent, false);
            part.transform.localPosition = position;
            part.transform.localRotation = Quaternion.Euler(euler);
            part.transform.localScale = scale;
            Renderer renderer = part.GetComponent<Renderer>();
            renderer.sharedMaterial = material;
            // Cockpit parts cast no shadows, as the dash comment explains.
            if (list == inside) renderer.shadowCastingMode = ShadowCastingMode.Off;
            if (list != null) list.Add(renderer);
            return part;
        }

        private void Beam(Vector3 a, Vector3 b, float thickness)
        {
            // The cube is centred between the ends, with its z scale as the length. LookRotation
            // then points its z axis from a to b, replacing the zero rotation Part set.
            GameObject bar = Part(Root.transform, inside, PrimitiveType.Cube, (a + b) / 2f, Vector3.zero,
                                  new Vector3(thickness, thickness, Vector3.Distance(a, b)), frame);
            bar.transform.localRotation = Quaternion.LookRotation(b - a, Vector3.up);
        }

        internal void Destroy()
        {
            // Object.Destroy is deferred to the end of the frame. Runtime meshes, materials and
            // textures are not freed with their GameObjects, so the kept ones are destroyed here.
            // The lists are cleared so a second call finds nothing to free again.
            if (Root != null) Object.Destroy(Root);
            foreach (Material m in materials) if (m != null) Object.Destroy(m);
            materials.Clear();
            foreach (Mesh m in meshes) if (m != null) Object.Destroy(m);
            meshes.Clear();
            foreach (Texture2D t in textures) if (t != null) Object.Destroy(t);
            textures.Clear();
        }
    }
}
