/*
 * Bundles the mesh, texture, base material, foley sound and animation overrides for one mask,
 * along with whether the head stays visible.
 */
using UnityEngine;

public class MaskAsset : ScriptableObject
{
	public Mesh _mesh;
	public Texture2D _texture;
	public Material _baseMaterial;
	public FoleySound foley;
	public AnimationClipPair[] _animationOverrides;
	public bool _showHead = true;
}
