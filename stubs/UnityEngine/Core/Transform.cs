// Stand-in for Unity's Transform (the engine cannot be had here): a real hierarchy of local positions, rotations
// and scales, with world values, matrices and point/direction conversions computed through the parents.
using System.Collections;
using System.Collections.Generic;

namespace UnityEngine;

public class Transform : Component, IEnumerable
{
    private Transform parentT;
    internal readonly List<Transform> children = new List<Transform>();
    private Vector3 localPos = Vector3.zero;
    private Quaternion localRot = Quaternion.identity;
    private Vector3 localScl = Vector3.one;

    internal Transform()
    {
    }

    /// <summary>
    /// This is read-only in this stub. Unity's parent also has a setter, which acts like
    /// SetParent(value, true), and Unity also has a one-argument SetParent.
    /// </summary>
    public Transform parent => parentT;

    public Transform root
    {
        get
        {
            Transform t = this;
            while (t.parentT != null)
            {
                t = t.parentT;
            }
            return t;
        }
    }

    public Vector3 localPosition
    {
        get => localPos;
        set => localPos = value;
    }

    public Quaternion localRotation
    {
        get => localRot;
        set => localRot = Quaternion.Normalize(value);
    }

    public Vector3 localScale
    {
        get => localScl;
        set => localScl = value;
    }

    internal Vector3 LossyScale => parentT == null ? localScl : Vector3.Scale(parentT.LossyScale, localScl);

    public Vector3 position
    {
        get => parentT == null ? localPos : parentT.localToWorldMatrix.MultiplyPoint3x4(localPos);
        set => localPos = parentT == null ? value : parentT.worldToLocalMatrix.MultiplyPoint3x4(value);
    }

    public Quaternion rotation
    {
        get => parentT == null ? localRot : parentT.rotation * localRot;
        set => localRot = Quaternion.Normalize(parentT == null ? value : Quaternion.Inverse(parentT.rotation) * value);
    }

    public Vector3 eulerAngles
    {
        get => rotation.eulerAngles;
        set => rotation = Quaternion.Euler(value);
    }

    public Vector3 localEulerAngles
    {
        get => localRot.eulerAngles;
        set => localRotation = Quaternion.Euler(value);
    }

    public Vector3 forward => rotation * Vector3.forward;

    public Vector3 right => rotation * Vector3.right;

    public Vector3 up => rotation * Vector3.up;

    public Matrix4x4 localToWorldMatrix
    {
        get
        {
            Matrix4x4 local = Matrix4x4.TRS(localPos, localRot, localScl);
            return parentT == null ? local : parentT.localToWorldMatrix * local;
        }
    }

    public Matrix4x4 worldToLocalMatrix => localToWorldMatrix.inverse;

    public void SetPositionAndRotation(Vector3 position, Quaternion rotation)
    {
        this.position = position;
        this.rotation = rotation;
    }

    public Vector3 TransformPoint(Vector3 position) => localToWorldMatrix.MultiplyPoint3x4(position);

    public Vector3 TransformPoint(float x, float y, float z) => TransformPoint(new Vector3(x, y, z));

    public Vector3 InverseTransformPoint(Vector3 position) => worldToLocalMatrix.MultiplyPoint3x4(position);

    public Vector3 InverseTransformDirection(Vector3 direction) => Quaternion.Inverse(rotation) * direction;

    public void SetParent(Transform parent, bool worldPositionStays)
    {
        if (parent is null || parent.IsDestroyed)
        {
            parent = null;
        }
        if (parent != null && parent.IsChildOf(this))
        {
            Engine.LogError("Cannot make '" + name + "' a child of itself or of its own children.");
            return;
        }
        if (ReferenceEquals(parent, parentT))
        {
            return;
        }
        Vector3 worldPos = position;
        Quaternion worldRot = rotation;
        Vector3 worldScale = LossyScale;
        SetParentRaw(parent);
        if (worldPositionStays)
        {
            position = worldPos;
            rotation = worldRot;
            Vector3 p = parent == null ? Vector3.one : parent.LossyScale;
            localScale = new Vector3(Divide(worldScale.x, p.x), Divide(worldScale.y, p.y), Divide(worldScale.z, p.z));
        }
        gameObject.RefreshActivation();
    }

    private static float Divide(float a, float b) => b == 0f ? a : a / b;

    // Re-links without keeping world values or sending messages; a new root stays in the scene it was in.
    internal void SetParentRaw(Transform parent)
    {
        if (parentT != null)
        {
            go.sceneHandle = root.gameObject.sceneHandle;
            parentT.children.Remove(this);
        }
        parentT = parent;
        parent?.children.Add(this);
    }

    internal void CopyLocal(Transform from)
    {
        localPos = from.localPos;
        localRot = from.localRot;
        localScl = from.localScl;
    }

    // True for itself and for anything below the given transform.
    public bool IsChildOf(Transform parent)
    {
        for (Transform t = this; t != null; t = t.parentT)
        {
            if (ReferenceEquals(t, parent))
            {
                return true;
            }
        }
        return false;
    }

    // Path of child names separated by '/', inactive children included.
    public Transform Find(string n)
    {
        Transform t = this;
        foreach (string part in n.Split('/'))
        {
            if (part.Length == 0)
            {
                continue;
            }
            Transform next = null;
            foreach (Transform child in t.children)
            {
                if (child.name == part)
                {
                    next = child;
                    break;
                }
            }
            if (next == null)
            {
                return null;
            }
            t = next;
        }
        return t;
    }

    public IEnumerator GetEnumerator() => children.ToArray().GetEnumerator();
}
