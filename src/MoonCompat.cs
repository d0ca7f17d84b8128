using UnityEngine;

namespace JetCheatMod
{
    // What the game itself says about its moons and their ground, so moons added later work the
    // same as the ones it ships with.
    internal static class MoonCompat
    {
        // The level's own solid layers. Players, enemies, triggers, props and foliage are left
        // out: a jet flies through those.
        private static readonly string[] SolidLayers =
        {
            "Default", "Room", "Colliders", "MiscLevelGeometry", "Terrain", "Railing",
            "PlaceableShipObjects", "DecalStickableSurface",
        };

        private static Terminal terminal;

        /// <summary>
        /// The layers a jet collides with. Read fresh for each flight: a moon may put its terrain
        /// on a layer of its own, so the layer of every terrain loaded now is added.
        /// </summary>
        internal static int SolidMask()
        {
            int mask = LayerMask.GetMask(SolidLayers);
            foreach (TerrainCollider ground in Object.FindObjectsOfType<TerrainCollider>())
            {
                if (ground != null && ground.enabled)
                {
                    mask |= 1 << ground.gameObject.layer;
                }
            }
            return mask;
        }

        /// <summary>
        /// Hidden: the terminal does not offer it. Locked: the game locks it. Without a terminal
        /// nothing is hidden.
        /// </summary>
        internal static void State(SelectableLevel level, out bool hidden, out bool locked)
        {
            locked = Locked(level);
            hidden = false;
            if (level == null)
            {
                return;
            }
            // Kept until it is destroyed; Unity's null check sees that.
            if (terminal == null)
            {
                terminal = Object.FindObjectOfType<Terminal>();
            }
            if (terminal == null || terminal.moonsCatalogueList == null)
            {
                return;
            }
            hidden = true;
            foreach (SelectableLevel offered in terminal.moonsCatalogueList)
            {
                if (offered == level)
                {
                    hidden = false;
                    return;
                }
            }
        }

        internal static bool Locked(SelectableLevel level)
        {
            return level != null && level.lockedForDemo;
        }
    }
}
