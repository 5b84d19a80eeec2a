// Stand-in for the Unity engine's renderers (Renderer, MeshRenderer, SkinnedMeshRenderer, LineRenderer):
// they hold their materials and settings and draw nothing (so a property block and a line's points are not
// kept). As in the engine, reading `material` gives the renderer its own copy of the shared material the
// first time.
using UnityEngine.Rendering;

namespace UnityEngine
{
	public class Renderer : Component
	{
		Material _sharedMaterial;
		bool _ownsMaterial;

		public bool enabled { get; set; } = true;

		public Material sharedMaterial
		{
			get { return _sharedMaterial; }
			set
			{
				_sharedMaterial = value;
				_ownsMaterial = false;
			}
		}

		public Material material
		{
			get
			{
				if (!_ownsMaterial && _sharedMaterial != null)
				{
					_sharedMaterial = new Material(_sharedMaterial);
					_ownsMaterial = true;
				}
				return _sharedMaterial;
			}
			set
			{
				_sharedMaterial = value;
				_ownsMaterial = true;
			}
		}

		public ShadowCastingMode shadowCastingMode { get; set; }

		public bool receiveShadows { get; set; }

		public ReflectionProbeUsage reflectionProbeUsage { get; set; }

		public bool useLightProbes { get; set; } = true;

		public void SetPropertyBlock(MaterialPropertyBlock properties)
		{
		}
	}

	public class MeshRenderer : Renderer
	{
	}

	public class SkinnedMeshRenderer : Renderer
	{
		public Mesh sharedMesh { get; set; }

		public Transform[] bones { get; set; } = new Transform[0];
	}

	public class LineRenderer : Renderer
	{
		public void SetPosition(int index, Vector3 position)
		{
		}
	}
}
