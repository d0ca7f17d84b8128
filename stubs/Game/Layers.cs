// Stand-in for the game's layer table (the game itself cannot be had here). LayerMask reads its names
// from this one table; the trees of a moon sit on layer 25.

internal static class Layers
{
    internal static readonly string[] Names =
    {
        "Default", "TransparentFX", "Ignore Raycast", "Player", "Water", "UI", "Props", "HelmetVisor",
        "Room", "InteractableObject", "Foliage", "Colliders", "PhysicsObject", "Triggers", "MapRadar",
        "NavigationSurface", "RoomLight", "Anomaly", "LineOfSight", "Enemies", "PlayerRagdoll",
        "MapHazards", "ScanNode", "EnemiesNotRendered", "MiscLevelGeometry", "Terrain",
        "PlaceableShipObjects", "PlacementBlocker", "Railing", "DecalStickableSurface", "", "",
    };
}
