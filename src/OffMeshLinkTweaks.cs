using UnityEngine;

/// <summary>
/// Builds a rope mesh from _ziplinePoints at Start, so the points must be set before the object
/// starts.
/// </summary>
public class OffMeshLinkTweaks : MonoBehaviour {
	public OffMeshLinkCurvesType curves;
	public Vector3[] _ziplinePoints;
	public bool _autoZipLineVis = true;

	protected void Start() {
		// generate a tube mesh for the zipline rope

		Mesh m = GenerateZipLineMesh(_ziplinePoints);
		// With fewer than two points nothing is added, so the object gets no MeshFilter or
		// MeshRenderer.
		if (null != m) {
			MeshFilter mf = gameObject.AddComponent<MeshFilter>();
			mf.mesh = m;

			MeshRenderer mr = gameObject.AddComponent<MeshRenderer>();
			mr.shadowCastingMode = UnityEngine.Rendering.ShadowCastingMode.Off;
			mr.receiveShadows = false;
			mr.reflectionProbeUsage = UnityEngine.Rendering.ReflectionProbeUsage.Off;
			mr.useLightProbes = false;

			// Without a GameController the renderer keeps Unity's default material.
			if (null != GameController.instance) {
				mr.material = GameController.assets.ziplineMaterial;
			}
		}
	}

	///<summary>
	///Generate a tube mesh composed of a triangle strip
	///<param name="points">The line endpoints in 3d space (Nx3)</param>
	///</summary>
	public Mesh GenerateZipLineMesh(Vector3[] points) {
		if (points == null || 2 > points.Length)
			return null;

		Mesh m = new Mesh();

		//definitions
		int nSegments = points.Length - 1;

		// Vertices are not shared between segments, so each one gets its own 8. For example, 3
		// points make 2 segments, 16 vertices and 48 indices.
		int nVertices = 8 * nSegments;
		// Each segment draws 4 faces of 2 triangles, which is 24 indices and equals 3 times its 8
		// vertices.
		int nIndices = 3 * nVertices;

		Vector3[] vertices = new Vector3[nVertices];
		int[] indices = new int[nIndices];

		//generate vertices along the path
		Vector3 pa = points[0];

		int i_ind = 0;

		//for the first segment, generate cap pieces
		Vector3 up = Vector3.up;
		Vector3 right = Vector3.right;
		// Square corners 0.02 out along world up and right. The cross-section always lies in the
		// world XY plane and does not turn with the segment direction.
		Vector3 sa0 = pa + (up - right) * .02f, sa1 = pa + (up + right) * .02f, sa2 = pa - (up + right) * .02f, sa3 = pa + (right - up) * .02f;

		//begin the array strip, subsequent points define 'length' of tube
		for (int i = 0; i < nSegments; i++) {
			Vector3 pb = points[i + 1];

			//generate the four faces of the square
			Vector3 sb0 = pb + (up - right) * .02f, sb1 = pb + (up + right) * .02f, sb2 = pb - (up + right) * .02f, sb3 = pb + (right - up) * .02f;

			int i_f = 8 * i;//each segment has 8 vertices

			int i_0 = i_f + 0;
			int i_1 = i_f + 1;
			int i_2 = i_f + 2;
			int i_3 = i_f + 3;
			int i_4 = i_f + 4;
			int i_5 = i_f + 5;
			int i_6 = i_f + 6;
			int i_7 = i_f + 7;

			vertices[i_0] = sa0;
			vertices[i_1] = sa1;
			vertices[i_2] = sb0;
			vertices[i_3] = sb1;
			vertices[i_4] = sa2;
			vertices[i_5] = sb2;
			vertices[i_6] = sa3;
			vertices[i_7] = sb3;

			//top face
			indices[(i_ind) + 0] = i_2;
			indices[(i_ind) + 1] = i_0;
			indices[(i_ind) + 2] = i_3;
			indices[(i_ind) + 3] = i_1;
			indices[(i_ind) + 4] = i_3;
			indices[(i_ind) + 5] = i_0;

			//bottom face shared vertex twist to get correct winding order
			indices[(i_ind) + 6] = i_0;
			indices[(i_ind) + 7] = i_2;
			indices[(i_ind) + 8] = i_4;
			indices[(i_ind) + 9] = i_5;
			indices[(i_ind) + 10] = i_4;
			indices[(i_ind) + 11] = i_2;

			//left face
			indices[(i_ind) + 12] = i_1;
			indices[(i_ind) + 13] = i_6;
			indices[(i_ind) + 14] = i_3;
			indices[(i_ind) + 15] = i_6;
			indices[(i_ind) + 16] = i_7;
			indices[(i_ind) + 17] = i_3;

			//right face flipped
			indices[(i_ind) + 18] = i_6;
			indices[(i_ind) + 19] = i_4;
			indices[(i_ind) + 20] = i_7;
			indices[(i_ind) + 21] = i_4;
			indices[(i_ind) + 22] = i_5;
			indices[(i_ind) + 23] = i_7;

			//tick the shapes forward every 8 vericies
			sa0 = sb0;
			sa1 = sb1;
			sa2 = sb2;
			sa3 = sb3;

			i_ind += (3 * 8);
		}
		m.vertices = vertices;
		m.triangles = indices;

		return m;
	}
}
