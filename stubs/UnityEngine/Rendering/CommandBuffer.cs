// Stand-in for the Unity engine's rendering command buffers (UnityEngine.Rendering): a CommandBuffer takes
// the commands of a render pass and, with nothing to render to here, carries none out; it holds its name.
// Also the render-target and shadow enums that the scripts set, and the render-target names that the
// commands take (which nothing reads here, so they keep nothing).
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
		public RenderTargetIdentifier(Texture texture)
		{
		}

		public static implicit operator RenderTargetIdentifier(BuiltinRenderTextureType type)
		{
			return new RenderTargetIdentifier();
		}

		public static implicit operator RenderTargetIdentifier(int nameID)
		{
			return new RenderTargetIdentifier();
		}
	}

	public class CommandBuffer
	{
		public string name { get; set; }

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
