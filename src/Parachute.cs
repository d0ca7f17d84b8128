/*
 * Builds a canopy either from a loaded mesh or from primitive pieces, holds it over a player while
 * it opens, and then plays a tip-and-sink deflation. The constructor makes the root and records
 * every material it creates. Pose places the root Harness above the player and scales it by how
 * far the canopy is open. Collapse takes a snapshot of the pose and sets a flag that makes later
 * Pose calls do nothing. UpdateCollapse must then be called each frame with the elapsed time until
 * it returns true. Destroy removes the root and the recorded materials.
 */
using System;
using System.Collections.Generic;
using UnityEngine;

namespace JetCheatMod
{
    // A canopy over the player's shoulders that tilts with him and
    // collapses when it is released.
    internal sealed class Parachute
    {
        // The fallback dome: 14 gores with a rear flap each and a line to
        // the harness.
        private const int Gores = 14;
        /// <summary>
        /// Height is how far the dome sits above the player's position, and Harness is the height
        /// of the root above that position.
        /// </summary>
        private const float Height = 5.2f;
        private const float Harness = 1.5f;
        /// <summary>
        /// Applies only to the mesh canopy's child, not to the primitive dome.
        /// </summary>
        private const float ModelScale = 0.85f;
        private readonly GameObject root;
        /// <summary>
        /// Collapse fills the fields down to collapseRotation once, and UpdateCollapse derives
        /// every frame from them.
        /// </summary>
        private bool collapsing;
        private float collapseTime;
        private Vector3 collapseFrom;
        private Vector3 collapseForward;
        private Quaternion collapseRotation;
        /// <summary>
        /// Every material created here goes in this list, because renderers only reference them
        /// through sharedMaterial and Destroy must free them separately.
        /// </summary>
        private readonly List<Material> materials = new List<Material>();

        internal Parachute()
        {
            root = new GameObject("JetParachute");
            // The mesh branch returns early, so the primitive dome is built only when no mesh is
            // loaded.
            if (CustomAssets.ParachuteMesh != null)
            {
                // Without a loaded texture the canopy gets a plain olive solid material; otherwise
                // it gets a painted one built from the loaded texture assets.
                Material material = CustomAssets.ParachuteTexture == null
                    ? Gfx.Solid(new Color(0.25f, 0.3f, 0.2f), 0f, 0.3f)
                    : Gfx.Painted(
                        CustomAssets.ParachuteTexture, CustomAssets.ParachuteNormal,
                        null, CustomAssets.ParachuteTexture, 0.45f);
                Gfx.DoubleSided(material);
                materials.Add(material);
                GameObject child = new GameObject("Canopy");
                child.transform.SetParent(root.transform, false);
                child.transform.localScale = Vector3.one * ModelScale;
                child.AddComponent<MeshFilter>().sharedMesh = CustomAssets.ParachuteMesh;
                child.AddComponent<MeshRenderer>().sharedMaterial = material;
                // The root starts almost flat, at 0.05 scale, until Pose scales it by the open
                // fraction.
                root.transform.localScale = Vector3.one * 0.05f;
                return;
            }
            Material canvas = Gfx.Solid(new Color(0.85f, 0.1f, 0.07f), 0f, 0.3f, 0.02f);
            Material white = Gfx.Solid(new Color(0.92f, 0.92f, 0.9f), 0f, 0.3f, 0.02f);
            Material dark = Gfx.Solid(new Color(0.15f, 0.15f, 0.15f), 0f, 0.2f);
            materials.Add(canvas);
            materials.Add(white);
            materials.Add(dark);
            Transform dome = new GameObject("Dome").transform;
            dome.SetParent(root.transform, false);
            // Raising the dome by Height - Harness puts its top Height above the player, because
            // the root itself sits Harness up.
            dome.localPosition = new Vector3(0f, Height - Harness, 0f);
            for (int i = 0; i < Gores; i++)
            {
                // Each gore gets an equal slice of the circle, so i = 1 is at about 25.7°.
                float angle = i * 360f / Gores;
                Quaternion ring = Quaternion.Euler(0f, angle, 0f);
                Transform gore = Shape(dome, PrimitiveType.Cube,
                    i % 2 == 0 ? canvas : white).transform;
                // Each panel sits 1.55 out from the axis and 0.35 down, tilted 28° so its outer
                // edge droops.
                gore.localPosition = ring * new Vector3(0f, -0.35f, 1.55f);
                gore.localRotation = ring * Quaternion.Euler(28f, 0f, 0f);
                gore.localScale = new Vector3(1f, 0.06f, 1.95f);
                Transform flap = Shape(dome, PrimitiveType.Cube,
                    i % 2 == 0 ? white : canvas).transform;
                // The flap hangs further out and lower, at 2.55 and -1.05, with a steeper 55° tilt
                // to form the skirt.
                flap.localPosition = ring * new Vector3(0f, -1.05f, 2.55f);
                flap.localRotation = ring * Quaternion.Euler(55f, 0f, 0f);
                flap.localScale = new Vector3(1.35f, 0.05f, 0.75f);
                // The rim point, 2.75 out and 1.3 down, is where this gore's line attaches.
                Vector3 rim = ring * new Vector3(0f, -1.3f, 2.75f);
                // In dome space this point is the root's origin, so every line meets at the
                // harness.
                Vector3 harnessPoint = new Vector3(0f, -(Height - Harness), 0f);
                Transform suspension = Shape(dome, PrimitiveType.Cube, dark).transform;
                // The cube's z axis is aimed from rim to harnessPoint and stretched to their distance, so
                // each line spans exactly rim to harness. The rim is always 2.75 off the axis, so
                // the look direction is never vertical.
                suspension.localPosition = (rim + harnessPoint) / 2f;
                suspension.localRotation = Quaternion.LookRotation(harnessPoint - rim);
                suspension.localScale = new Vector3(0.02f, 0.02f,
                    Vector3.Distance(rim, harnessPoint));
            }
            // A flattened sphere closes the gap left at the centre where the gores meet.
            Transform crown = Shape(dome, PrimitiveType.Sphere, white).transform;
            crown.localPosition = new Vector3(0f, 0.05f, 0f);
            crown.localScale = new Vector3(1.4f, 0.35f, 1.4f);
            root.transform.localScale = Vector3.one * 0.05f;
        }

        /// <summary>
        /// Every canopy piece is a bare primitive whose collider is removed, so the pieces have no
        /// physics contact with the player or the world.
        /// </summary>
        private GameObject Shape(Transform parent, PrimitiveType type, Material material)
        {
            GameObject piece = GameObject.CreatePrimitive(type);
            // DestroyImmediate removes the collider at once rather than at the end of the frame.
            UnityEngine.Object.DestroyImmediate(piece.GetComponent<Collider>());
            piece.transform.SetParent(parent, false);
            piece.GetComponent<Renderer>().sharedMaterial = material;
            return piece;
        }

        /// <summary>
        /// The heading sets yaw, swing.x pitch and the negated swing.y roll. Once collapsing, the
        /// call is ignored, so the collapse animation alone owns the transform.
        /// </summary>
        internal void Pose(
            Transform player, float heading, Vector2 swing, float open)
        {
            if (collapsing)
            {
                return;
            }
            Quaternion tilt = Quaternion.Euler(swing.x, heading, -swing.y);
            root.transform.SetPositionAndRotation(
                player.position + Vector3.up * Harness, tilt);
            // The canopy opening is a smooth ease-out, plus a quick
            // inflation burst.
            float o = Mathf.Clamp01(open);
            // At o = 0.5, flap = 1 + sin(π/2)·0.12 = 1.12 and the ease is 1 − 0.25 = 0.75, so sx =
            // lerp(0.05, 1, 0.75)·1.12 ≈ 0.854 and y = 0.675. At o = 1 the scale is exactly 1.
            float flap = 1f + Mathf.Sin(o * Mathf.PI) * 0.12f;
            float sx = Mathf.Lerp(0.05f, 1f, 1f - (1f - o) * (1f - o)) * flap;
            root.transform.localScale = new Vector3(
                sx, Mathf.Lerp(0.35f, 1f, o), sx);
        }

        /// <summary>
        /// A second call while collapsing is ignored, so the snapshot taken on the first call is
        /// kept.
        /// </summary>
        internal void Collapse(Vector3 forward)
        {
            if (collapsing)
            {
                return;
            }
            collapsing = true;
            collapseTime = 0f;
            collapseFrom = root.transform.position;
            // A near-zero forward (sqrMagnitude ≤ 0.01) is replaced by world forward instead of
            // being normalized.
            collapseForward = forward.sqrMagnitude > 0.01f
                ? forward.normalized
                : Vector3.forward;
            collapseRotation = root.transform.rotation;
        }

        // Deflation: tip over, then sink and shrink. Done after 4.4 seconds.
        internal bool UpdateCollapse(float dt)
        {
            if (!collapsing)
            {
                return false;
            }
            collapseTime += dt;
            // tip phase: 0-1.6 s, ease-in-out
            float t = Mathf.Clamp01(collapseTime / 1.6f);
            // Smoothstep of t: at 0.8 s, t = 0.5 and tip = 0.5; from 1.6 s on, tip stays 1.
            float tip = t * t * (3f - 2f * t);
            Vector3 axis = Vector3.Cross(Vector3.up, collapseForward);
            // The turn reaches 85° about the horizontal axis across the forward direction, applied
            // on top of the snapshot rotation.
            root.transform.rotation = Quaternion.AngleAxis(85f * tip, axis)
                * collapseRotation;
            // At full tip the canopy has moved 2.5 forward and 1.2 down from where it was
            // released.
            root.transform.position = collapseFrom
                + collapseForward * (2.5f * tip) - Vector3.up * (1.2f * tip);
            // fall phase: 2.6-4.2 s, the canopy shrinks and sinks.
            float sag = Mathf.Clamp01((collapseTime - 2.6f) / 1.6f);
            float axial = Mathf.Lerp(1f, 0.18f, tip);
            float radial = Mathf.Lerp(1f, 0.85f, tip);
            float size = Mathf.Lerp(1f, 0.6f, sag);
            // At 3.4 s, sag = 0.5, so size = 0.8 and the scale is (0.8, 0.144, 0.68). x is rebuilt
            // from 1, not from Pose's width.
            root.transform.localScale = new Vector3(1f, axial, radial) * size;
            // Position was just rebuilt from collapseFrom, so the extra 0.8 drop does not build up
            // across frames.
            root.transform.position -= Vector3.up * (sag * 0.8f);
            // The final pose is reached at 4.2 s and held until this returns true after 4.4 s.
            return collapseTime > 4.4f;
        }

        internal bool Collapsing
        {
            get { return collapsing; }
        }

        /// <summary>
        /// Destroying the root also destroys the child pieces, but materials are separate assets
        /// and have to be destroyed one by one.
        /// </summary>
        internal void Destroy()
        {
            UnityEngine.Object.Destroy(root);
            foreach (Material material in materials)
            {
                UnityEngine.Object.Destroy(material);
            }
        }
    }
}
