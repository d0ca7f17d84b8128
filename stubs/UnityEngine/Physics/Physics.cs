// Stand-in for Unity's Physics queries, RaycastHit and QueryTriggerInteraction (the engine cannot be had here):
// rays, sphere casts and overlaps tested against every enabled collider on an active object in a loaded scene,
// filtered by layer mask and by the trigger rule (UseGlobal counts as Collide). Hits come sorted by distance; a
// collider the ray or sphere starts inside of is not hit, as in Unity.
using System.Collections.Generic;

namespace UnityEngine;

public enum QueryTriggerInteraction
{
    UseGlobal = 0,
    Ignore = 1,
    Collide = 2,
}

/// <summary>
/// Only collider, point, normal and distance are filled; Unity's RaycastHit also offers transform,
/// rigidbody, triangleIndex and texture coordinates, which this stub does not have.
/// </summary>
public struct RaycastHit
{
    public Collider collider { get; internal set; }
    public Vector3 point { get; internal set; }
    public Vector3 normal { get; internal set; }
    public float distance { get; internal set; }
}

public static class Physics
{
    /// <summary>
    /// Unity makes DefaultRaycastLayers and AllLayers public constants on Physics with these same
    /// values; here they are private, so callers cannot name them.
    /// </summary>
    const int DefaultRaycastLayers = ~(1 << 2); // everything but "Ignore Raycast"
    const int AllLayers = -1;
    const float Far = float.PositiveInfinity;
    const QueryTriggerInteraction Global = QueryTriggerInteraction.UseGlobal;

    public static bool Raycast(Vector3 origin, Vector3 direction, out RaycastHit hitInfo, float maxDistance = Far,
        int layerMask = DefaultRaycastLayers, QueryTriggerInteraction queryTriggerInteraction = Global)
        => First(Cast(origin, 0f, direction, maxDistance, layerMask, queryTriggerInteraction), out hitInfo);

    public static RaycastHit[] RaycastAll(Vector3 origin, Vector3 direction, float maxDistance = Far,
        int layerMask = DefaultRaycastLayers, QueryTriggerInteraction queryTriggerInteraction = Global)
        => Cast(origin, 0f, direction, maxDistance, layerMask, queryTriggerInteraction).ToArray();

    public static int RaycastNonAlloc(Vector3 origin, Vector3 direction, RaycastHit[] results, float maxDistance = Far,
        int layerMask = DefaultRaycastLayers, QueryTriggerInteraction queryTriggerInteraction = Global)
        => Fill(Cast(origin, 0f, direction, maxDistance, layerMask, queryTriggerInteraction), results);

    public static bool SphereCast(Vector3 origin, float radius, Vector3 direction, out RaycastHit hitInfo,
        float maxDistance = Far, int layerMask = DefaultRaycastLayers, QueryTriggerInteraction queryTriggerInteraction = Global)
        => First(Cast(origin, Mathf.Max(radius, 0f), direction, maxDistance, layerMask, queryTriggerInteraction), out hitInfo);

    public static Collider[] OverlapSphere(Vector3 position, float radius, int layerMask = AllLayers,
        QueryTriggerInteraction queryTriggerInteraction = Global)
        => Overlap(position, position, radius, layerMask, queryTriggerInteraction).ToArray();

    public static int OverlapSphereNonAlloc(Vector3 position, float radius, Collider[] results, int layerMask = AllLayers,
        QueryTriggerInteraction queryTriggerInteraction = Global)
        => Fill(Overlap(position, position, radius, layerMask, queryTriggerInteraction), results);

    public static Collider[] OverlapCapsule(Vector3 point0, Vector3 point1, float radius, int layerMask = AllLayers,
        QueryTriggerInteraction queryTriggerInteraction = Global)
        => Overlap(point0, point1, radius, layerMask, queryTriggerInteraction).ToArray();

    // Enabled colliders on active objects in loaded scenes (FindObjectsOfType skips assets and destroyed ones).
    internal static IEnumerable<Collider> Live()
    {
        foreach (Collider c in Object.FindObjectsOfType<Collider>())
        {
            if (c != null && c.enabled && c.gameObject.activeInHierarchy) yield return c;
        }
    }

    static IEnumerable<(Collider collider, Shape shape)> Query(int layerMask, QueryTriggerInteraction query)
    {
        foreach (Collider c in Live())
        {
            if ((layerMask & (1 << c.gameObject.layer)) == 0) continue;
            if (c.isTrigger && query == QueryTriggerInteraction.Ignore) continue;
            if (c.GetShape(out Shape s)) yield return (c, s);
        }
    }

    static List<RaycastHit> Cast(Vector3 origin, float radius, Vector3 direction, float maxDistance, int layerMask,
        QueryTriggerInteraction query)
    {
        var hits = new List<RaycastHit>();
        float length = direction.magnitude;
        if (length < 1e-9f || !(maxDistance >= 0f)) return hits;
        Vector3 d = direction / length;
        foreach (var (c, s) in Query(layerMask, query))
        {
            if (s.Cast(origin, d, radius, out float t, out Vector3 n) && t <= maxDistance)
            {
                // The contact point is on the collider's surface, a radius away from the sphere's centre.
                hits.Add(new RaycastHit { collider = c, distance = t, normal = n, point = origin + d * t - n * radius });
            }
        }
        hits.Sort((x, y) => x.distance.CompareTo(y.distance));
        return hits;
    }

    static List<Collider> Overlap(Vector3 p0, Vector3 p1, float radius, int layerMask, QueryTriggerInteraction query)
    {
        var found = new List<Collider>();
        foreach (var (c, s) in Query(layerMask, query))
        {
            if (s.Distance(p0, p1, out _, out _) <= radius) found.Add(c);
        }
        return found;
    }

    static bool First(List<RaycastHit> hits, out RaycastHit hit)
    {
        hit = hits.Count > 0 ? hits[0] : default;
        return hits.Count > 0;
    }

    static int Fill<T>(List<T> found, T[] results)
    {
        int n = System.Math.Min(found.Count, results.Length);
        found.CopyTo(0, results, 0, n);
        return n;
    }
}
