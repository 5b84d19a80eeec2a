using UnityEngine;
using System.Collections.Generic;

/// <summary>
/// On start, merges every child skinned mesh into one renderer on this object with one packed
/// texture and one material; the child objects are destroyed.
/// </summary>
public class SkinnedMeshCombiner : MonoBehaviour {
		private void Start () {
		SkinnedMeshRenderer[] skinnedMeshRenderers = GetComponentsInChildren<SkinnedMeshRenderer>();

		List<Transform> bones = new List<Transform>();
		List<BoneWeight> weights = new List<BoneWeight>();
		List<CombineInstance> combineInstances = new List<CombineInstance>();
		List<Texture2D> textures = new List<Texture2D>();

		int subMeshCount = 0;
		foreach(SkinnedMeshRenderer smr in skinnedMeshRenderers)
		   subMeshCount += smr.sharedMesh.subMeshCount;

		// Vertex count per renderer, used later to tell which packed texture rect each vertex's UV
		// maps into.
		int[] lengths = new int[subMeshCount];

		int boneOffset = 0;
		for (int i=0;i<skinnedMeshRenderers.Length;i++) {
			SkinnedMeshRenderer smr = skinnedMeshRenderers[i];
			BoneWeight[] meshWeights = smr.sharedMesh.boneWeights;
		
			//Copy all bone weithts into one list..
			foreach(var weight in meshWeights) {
				BoneWeight bw = weight;
				// Bone indices are shifted by the bones already collected, e.g. a second mesh
				// whose first renderer had 20 bones maps its bone 3 to 23.
				bw.boneIndex0 += boneOffset;
				bw.boneIndex1 += boneOffset;
				bw.boneIndex2 += boneOffset;
				bw.boneIndex3 += boneOffset;
				
				weights.Add(bw);
			}

			boneOffset+=smr.bones.Length;
			
			//Copy all bones into one list
			foreach(Transform bone in smr.bones) {
				bones.Add(bone);
			}

			// Renderers without a main texture add a 1x1 placeholder, so the rect index in the UV
			// loop matches the renderer index.
			textures.Add((smr.GetComponent<Renderer>().material.mainTexture as Texture2D) ?? new Texture2D(1, 1));
		
			//Copy all combine instances into one list...
			CombineInstance ci = new CombineInstance();
			ci.mesh = smr.sharedMesh;
			// Indexed by renderer, one entry each, though the array is sized by the total submesh
			// count.
			lengths[i] = ci.mesh.vertexCount;
			ci.transform = smr.transform.localToWorldMatrix;
			combineInstances.Add(ci);

			//Destroy the mesh renderer
			Destroy(smr.gameObject);
		}

		//Create a bind pose..
		List<Matrix4x4> bindPoses = new List<Matrix4x4>(); 
		for (int i=0;i<bones.Count;i++)
			bindPoses.Add(bones[i].worldToLocalMatrix);

		//Create a new skinned mesh renderer..
		bool useLightProbes = skinnedMeshRenderers[0].useLightProbes; //Grab this here, as we are about to remove the skinned mesh renderers
		Shader shader = skinnedMeshRenderers[0].sharedMaterial.shader;
		
		
		SkinnedMeshRenderer r = gameObject.AddComponent<SkinnedMeshRenderer>();
		r.sharedMesh = new Mesh();
		// Merged into one submesh with transforms applied, so vertices stay in renderer order and
		// line up with lengths.
		r.sharedMesh.CombineMeshes(combineInstances.ToArray(), true, true);
		r.useLightProbes = useLightProbes;

		
		Texture2D newMapTexture = new Texture2D( 128, 128 );
		// Packs all textures into one atlas, growing from 128x128 as needed; rects come back in
		// the same order as the texture list.
		Rect[] rects = newMapTexture.PackTextures(textures.ToArray(), 0);


		Vector2[] uvs = (Vector2[])r.sharedMesh.uv;
		Vector2[] newUVs = new Vector2[uvs.Length];

		for (int i = 0, j = 0, offset = 0; i < newUVs.Length; i++) {
			// Remaps each vertex's UV from its own texture's 0..1 range into that texture's rect
			// in the atlas.
			newUVs[i].x = Mathf.Lerp(rects[j].xMin, rects[j].xMax, uvs[i].x);
			newUVs[i].y = Mathf.Lerp(rects[j].yMin, rects[j].yMax, uvs[i].y);
			//when we reach end of sub mesh, update offset and increment submesh
			if( i + 1 >= lengths[j]+offset)
			{
				offset+=lengths[j];
				j++;
			}
		}

		Material newMaterial = new Material(shader);
		newMaterial.mainTexture = newMapTexture;

		r.sharedMesh.uv = newUVs;
		//Need to add this here, because Unity will replace shader otherwise resulting in a pink material... try switching these lines to see what i mean
		r.sharedMaterial = newMaterial;
		r.bones = bones.ToArray();

		r.sharedMesh.boneWeights = weights.ToArray();
		// Bind poses are taken from the bones' current world-to-local matrices, so the current
		// pose becomes the bind pose.
		r.sharedMesh.bindposes = bindPoses.ToArray();
		r.sharedMesh.RecalculateBounds();
	
	}
}
