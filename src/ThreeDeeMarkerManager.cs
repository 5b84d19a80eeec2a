using UnityEngine;
using System.Collections.Generic;

/// <summary>
/// Keeps every enabled ThreeDeeMarker and builds one shared mesh of camera-facing quads for them,
/// one quad per marker, textured from a strip with one cell per marker type.
/// </summary>
public static class ThreeDeeMarkerManager
{
    const int kTypeCount = 7;
    const float kHalfEdge = 0.5f;
    const float kBobHeight = 0.1f;
    const float kBobRate = 3.0f;

    static readonly List<ThreeDeeMarker>[] types = new List<ThreeDeeMarker>[kTypeCount];
    static float time;
    static readonly int[] counts = new int[kTypeCount];
    static Vector3[] vertices = new Vector3[0];

    public static Mesh mesh;

    static ThreeDeeMarkerManager()
    {
        for (int i = 0; i < kTypeCount; i++)
        {
            types[i] = new List<ThreeDeeMarker>(8);
        }
        mesh = new Mesh();
        mesh.name = "ThreeDeeMarkers";
        mesh.MarkDynamic();
    }

    public static void Add(ThreeDeeMarker m)
    {
        List<ThreeDeeMarker> list = types[(int)m.type];
        if (!list.Contains(m))
        {
            list.Add(m);
        }
    }

    public static void Remove(ThreeDeeMarker m)
    {
        types[(int)m.type].Remove(m);
    }

    /// <summary>
    /// Places a quad facing the camera over each marker target (the marker itself when it has
    /// none), bobbing gently over time; markers outside the view cone (dot below minDot) get a
    /// collapsed quad.
    /// </summary>
    public static void Update(Vector3 camPos, Vector3 camFwd, float minDot, float dt)
    {
        time += dt;

        // The quads are laid out by type, so any change in a type's count rebuilds the layout.
        bool changed = false;
        int total = 0;
        for (int i = 0; i < kTypeCount; i++)
        {
            changed |= counts[i] != types[i].Count;
            counts[i] = types[i].Count;
            total += counts[i];
        }
        if (changed)
        {
            Rebuild(total);
        }

        Vector3 bob = Vector3.up * (Mathf.Sin(time * kBobRate) * kBobHeight);
        int vi = 0;
        for (int i = 0; i < kTypeCount; i++)
        {
            List<ThreeDeeMarker> list = types[i];
            for (int j = 0, n = list.Count; j < n; j++)
            {
                ThreeDeeMarker m = list[j];
                Transform t = (m.target != null) ? m.target : m.transform;
                Vector3 pos = t.position + bob;
                Vector3 toCam = camPos - pos;
                if (Vector3.Dot(camFwd, -toCam.normalized) >= minDot)
                {
                    Quaternion face = Quaternion.LookRotation(-toCam);
                    Vector3 right = face * Vector3.right * kHalfEdge;
                    Vector3 up = face * Vector3.up * kHalfEdge;
                    vertices[vi++] = pos - right - up;
                    vertices[vi++] = pos + right - up;
                    vertices[vi++] = pos + right + up;
                    vertices[vi++] = pos - right + up;
                }
                else
                {
                    vertices[vi++] = Vector3.zero;
                    vertices[vi++] = Vector3.zero;
                    vertices[vi++] = Vector3.zero;
                    vertices[vi++] = Vector3.zero;
                }
            }
        }

        mesh.vertices = vertices;
        mesh.RecalculateBounds();
        mesh.UploadMeshData(false);
    }

    static void Rebuild(int total)
    {
        vertices = new Vector3[total * 4];
        Vector2[] uv = new Vector2[total * 4];
        int[] tris = new int[total * 6];

        int q = 0;
        for (int i = 0; i < kTypeCount; i++)
        {
            float u0 = (float)i / kTypeCount;
            float u1 = (float)(i + 1) / kTypeCount;
            for (int j = 0, n = types[i].Count; j < n; j++, q++)
            {
                int v = q * 4;
                uv[v] = new Vector2(u0, 0f);
                uv[v + 1] = new Vector2(u1, 0f);
                uv[v + 2] = new Vector2(u1, 1f);
                uv[v + 3] = new Vector2(u0, 1f);
                int t = q * 6;
                tris[t] = v;
                tris[t + 1] = v + 1;
                tris[t + 2] = v + 2;
                tris[t + 3] = v;
                tris[t + 4] = v + 2;
                tris[t + 5] = v + 3;
            }
        }

        mesh.triangles = new int[0];
        mesh.vertices = vertices;
        mesh.uv = uv;
        mesh.triangles = tris;
    }
}
