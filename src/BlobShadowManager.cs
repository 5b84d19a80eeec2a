/*
 * Draws ground-contact blob shadows for up to 15 tracked transforms as quads in one shared dynamic
 * mesh. Each of the three shadow types owns a fixed block of quads (9, 3 and 3) with half-edges of
 * 0.75, 2 and 3. The static constructor builds the UVs and triangles once. Add and Remove maintain
 * each type's target list. Update rewrites every vertex position by raycasting down from each
 * target, and collapses unused or culled quads to zero.
 */
using UnityEngine;
using System.Collections.Generic;

public static class BlobShadowManager
{
    const int kTypeCount = 3;
    /// <summary>
    /// These caps sum to 15 quads, so the mesh has 60 vertices and 90 triangle indices.
    /// </summary>
    static readonly int[] kTypeMax = new int[kTypeCount] { 9, 3, 3 };
    static readonly float[] kTypeHalfEdge = new float[kTypeCount] { 0.75f, 2.0f, 3.0f };
    static List<Transform>[] types = new List<Transform>[kTypeCount];

    public static Mesh mesh;
    public static Vector3[] vertices;

    static BlobShadowManager()
    {
        types[0] = new List<Transform>(kTypeMax[0]);
        types[1] = new List<Transform>(kTypeMax[1]);
        types[2] = new List<Transform>(kTypeMax[2]);

        int total = kTypeMax[0] + kTypeMax[1] + kTypeMax[2];
        Vector2[] uv = new Vector2[total * 4];
        for (int i = 0; i < total * 4; i += 4)
        {
            uv[i] = new Vector2(0.0f, 0.0f);
            uv[i + 1] = new Vector2(1.0f, 0.0f);
            uv[i + 2] = new Vector2(1.0f, 1.0f);
            uv[i + 3] = new Vector2(0.0f, 1.0f);
        }

        int[] tris = new int[total * 6];
        // Quad vertices j..j+3 form the triangles (j, j+1, j+2) and (j, j+2, j+3); for the second
        // quad, j=4 gives 4,5,6,4,6,7.
        for (int i = 0, j = 0; i < (total * 6); i += 6, j += 4)
        {
            tris[i] = j;
            tris[i + 1] = j + 1;
            tris[i + 2] = j + 2;
            tris[i + 3] = j;
            tris[i + 4] = j + 2;
            tris[i + 5] = j + 3;
        }

        vertices = new Vector3[total * 4];
        mesh = new Mesh();
        mesh.name = "BlobShadows";
        // Marked dynamic because Update replaces every vertex position.
        mesh.MarkDynamic();
        mesh.vertices = vertices;
        mesh.uv = uv;
        mesh.triangles = tris;
    }

    public static void Add(BlobShadow bs)
    {
        List<Transform> list = types[(int)bs.type];
        // Targets beyond the type's cap are dropped without notice and never get a quad; a target
        // that is already listed is added again and takes a second slot.
        if (list.Count >= kTypeMax[(int)bs.type])
        {
            return;
        }
        types[(int)bs.type].Add(bs.target);
    }

    public static void Remove(BlobShadow bs)
    {
        // Removes only the first matching entry, and does nothing if the target is absent.
        types[(int)bs.type].Remove(bs.target);
    }

    /// <summary>
    /// minDot is compared with the dot product of camFwd and the unit direction to the target, so
    /// targets outside that cone are culled. Each type writes exactly kTypeMax quads, which keeps
    /// vi aligned with the fixed blocks.
    /// </summary>
    public static void Update(Vector3 camPos, Vector3 camFwd, float minDot, int floorLayers)
    {
        Vector3[] verts = vertices;

        int vi = 0;
        for (int i = 0; i < kTypeCount; ++i)
        {
            List<Transform> list = types[i];

            int j = 0, count = list.Count;
            float half = kTypeHalfEdge[i];
            for (; j < count; ++j)
            {
                RaycastHit hit;
                Vector3 pos = list[j].position;
                // Starts the ray slightly above the target so that the floor the target stands on
                // is still hit, within 10 units below.
                pos.y += 0.1f;

                Matrix4x4 mtx;
                if (Vector3.Dot(camFwd, (pos - camPos).normalized) >= minDot && Physics.Raycast(pos, Vector3.down, out hit, 10.0f, floorLayers))
                {
                    pos = hit.point;
                    pos.y += 0.1f;
                    // LookRotation(hit.normal) points local z along the surface normal, so the
                    // quad built in local xy lies flat on the hit surface, lifted 0.1 in world y.
                    mtx = Matrix4x4.TRS(pos, Quaternion.LookRotation(hit.normal), Vector3.one);
                    verts[vi++] = mtx.MultiplyPoint3x4(new Vector3(-half, -half, 0.0f));
                    verts[vi++] = mtx.MultiplyPoint3x4(new Vector3(half, -half, 0.0f));
                    verts[vi++] = mtx.MultiplyPoint3x4(new Vector3(half, half, 0.0f));
                    verts[vi++] = mtx.MultiplyPoint3x4(new Vector3(-half, half, 0.0f));
                }
                else
                {
                    // Four identical zero vertices make degenerate triangles that render nothing.
                    verts[vi++] = Vector3.zero;
                    verts[vi++] = Vector3.zero;
                    verts[vi++] = Vector3.zero;
                    verts[vi++] = Vector3.zero;
                }
            }

            // Fills the type's remaining free slots, so shadows from an earlier Update do not
            // linger.
            count = kTypeMax[i];
            for (; j < count; ++j)
            {
                // we zero out any blobs that are disabled at the moment in this instancing setup
                verts[vi++] = Vector3.zero;
                verts[vi++] = Vector3.zero;
                verts[vi++] = Vector3.zero;
                verts[vi++] = Vector3.zero;
            }
        }

        mesh.vertices = verts;
        // Bounds must follow the moved vertices. Passing false keeps the mesh readable so the next
        // Update can assign vertices again.
        mesh.RecalculateBounds();
        mesh.UploadMeshData(false);
    }
}
