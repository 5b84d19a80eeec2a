// Stand-in for the Unity engine's Mesh, MeshFilter, CombineInstance and BoneWeight: a mesh holds its vertex
// data and CombineMeshes joins meshes for real; nothing is uploaded or drawn.
using System.Collections.Generic;

namespace UnityEngine
{
	public struct BoneWeight
	{
		public int boneIndex0;
		public int boneIndex1;
		public int boneIndex2;
		public int boneIndex3;
	}

	public struct CombineInstance
	{
		public Mesh mesh;
		public Matrix4x4 transform;
	}

	public class MeshFilter : Component
	{
		public Mesh mesh { get; set; }
	}

	public class Mesh : Object
	{
		Vector3[] _vertices = new Vector3[0];
		Vector2[] _uv = new Vector2[0];
		int[] _triangles = new int[0];

		public Vector3[] vertices
		{
			get { return (Vector3[])_vertices.Clone(); }
			set { _vertices = (Vector3[])value.Clone(); }
		}

		public Vector2[] uv
		{
			get { return (Vector2[])_uv.Clone(); }
			set { _uv = (Vector2[])value.Clone(); }
		}

		public int[] triangles
		{
			get { return (int[])_triangles.Clone(); }
			set { _triangles = (int[])value.Clone(); }
		}

		public BoneWeight[] boneWeights { get; set; } = new BoneWeight[0];

		public Matrix4x4[] bindposes { get; set; }

		public int vertexCount
		{
			get { return _vertices.Length; }
		}

		// All triangles are kept as one submesh.
		public int subMeshCount
		{
			get { return _triangles.Length > 0 ? 1 : 0; }
		}

		// Nothing here reads a mesh's bounds, so none are kept.
		public void RecalculateBounds()
		{
		}

		public void MarkDynamic()
		{
		}

		public void UploadMeshData(bool markNoLongerReadable)
		{
		}

		// Appends the meshes' vertices (moved by their matrices when asked), uvs and triangles, in order.
		public void CombineMeshes(CombineInstance[] combine, bool mergeSubMeshes, bool useMatrices)
		{
			var vertices = new List<Vector3>();
			var uv = new List<Vector2>();
			var triangles = new List<int>();
			foreach (CombineInstance instance in combine)
			{
				if (instance.mesh == null)
					continue;
				int first = vertices.Count;
				foreach (Vector3 v in instance.mesh._vertices)
					vertices.Add(useMatrices ? instance.transform.MultiplyPoint3x4(v) : v);
				for (int i = 0; i < instance.mesh._vertices.Length; i++)
					uv.Add(i < instance.mesh._uv.Length ? instance.mesh._uv[i] : Vector2.zero);
				foreach (int index in instance.mesh._triangles)
					triangles.Add(first + index);
			}
			_vertices = vertices.ToArray();
			_uv = uv.ToArray();
			_triangles = triangles.ToArray();
		}
	}
}
