// Stand-in for Unity's Camera (the engine cannot be had here): renders nothing; keeps its settings and projects
// world points with the real perspective projection from its transform (vertical field of view, screen aspect).
using System;

namespace UnityEngine;

public sealed class Camera : Behaviour
{
    public float fieldOfView { get; set; } = 60f;
    public float nearClipPlane { get; set; } = 0.3f;
    public float farClipPlane { get; set; } = 1000f;
    public int cullingMask { get; set; } = -1;
    public float depth { get; set; }
    public RenderTexture targetTexture { get; set; }

    public float aspect => (float)Screen.width / Screen.height;

    // Enabled cameras on active objects in the loaded scenes.
    public static Camera[] allCameras => Array.FindAll(FindObjectsOfType<Camera>(), c => c.isActiveAndEnabled);

    // x, y: 0..1 across the view (0,0 bottom left); z: distance in front of the camera along its forward axis.
    public Vector3 WorldToViewportPoint(Vector3 position)
    {
        Vector3 local = Quaternion.Inverse(transform.rotation) * (position - transform.position);
        float tanHalf = MathF.Tan(fieldOfView * 0.5f * Mathf.Deg2Rad);
        float w = local.z;
        if (MathF.Abs(w) < 1e-7f)
        {
            w = w < 0f ? -1e-7f : 1e-7f;
        }
        float px = local.x / (w * tanHalf * aspect);
        float py = local.y / (w * tanHalf);
        return new Vector3(0.5f + 0.5f * px, 0.5f + 0.5f * py, local.z);
    }
}
