// Stand-in for the Unity engine's rendering command buffers (UnityEngine.Rendering): a CommandBuffer takes
// the commands of a render pass and, with nothing to render to here, carries none out; it holds its name.
// Also the render-target and shadow enums that the scripts set.
namespace UnityEngine.Rendering
{
	public enum CameraEvent
	{
		AfterForwardOpaque = 4,
		AfterEverything = 20
	}

	public enum BuiltinRenderTextureType
	{
		CurrentActive = 1,
		CameraTarget = 2
	}

	public enum ShadowCastingMode
	{
		Off = 0
	}

	public enum ReflectionProbeUsage
	{
		Off = 0
	}

	// Names a render target: a built-in one, a temporary one by its shader property id, or a texture.
	public struct RenderTargetIdentifier
	{
		readonly BuiltinRenderTextureType _type;
		readonly int _nameID;
		readonly Texture _texture;

		public RenderTargetIdentifier(BuiltinRenderTextureType type)
		{
			_type = type;
			_nameID = -1;
			_texture = null;
		}

		public RenderTargetIdentifier(int nameID)
		{
			_type = 0;
			_nameID = nameID;
			_texture = null;
		}

		public RenderTargetIdentifier(Texture texture)
		{
			_type = 0;
			_nameID = -1;
			_texture = texture;
		}

		public static implicit operator RenderTargetIdentifier(BuiltinRenderTextureType type)
		{
			return new RenderTargetIdentifier(type);
		}

		public static implicit operator RenderTargetIdentifier(int nameID)
		{
			return new RenderTargetIdentifier(nameID);
		}
	}

	public class CommandBuffer
	{
		public string name { get; set; } = string.Empty;

		public void Clear()
		{
		}

		public void Blit(Texture source, RenderTargetIdentifier dest)
		{
		}

		public void Blit(Texture source, RenderTargetIdentifier dest, Material mat)
		{
		}

		public void Blit(RenderTargetIdentifier source, RenderTargetIdentifier dest)
		{
		}

		public void Blit(RenderTargetIdentifier source, RenderTargetIdentifier dest, Material mat)
		{
		}

		public void Blit(RenderTargetIdentifier source, RenderTargetIdentifier dest, Material mat, int pass)
		{
		}

		public void GetTemporaryRT(int nameID, int width, int height)
		{
		}

		public void GetTemporaryRT(int nameID, int width, int height, int depthBuffer, FilterMode filter)
		{
		}

		public void ReleaseTemporaryRT(int nameID)
		{
		}

		public void SetGlobalTexture(int nameID, RenderTargetIdentifier value)
		{
		}

		public void DrawMesh(Mesh mesh, Matrix4x4 matrix, Material material)
		{
		}
	}
}
