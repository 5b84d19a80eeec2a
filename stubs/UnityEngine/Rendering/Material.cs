// Stand-in for the Unity engine's Material, MaterialPropertyBlock, Shader and ShaderVariantCollection: a
// material holds its shader and main texture; nothing is compiled or drawn, so the shader property values
// set on a material or a block are not kept. Shader property ids are numbered in the order names are first
// asked for, one id per name.
using System.Collections.Generic;

namespace UnityEngine
{
	public class Shader : Object
	{
		static readonly Dictionary<string, int> _propertyIds = new Dictionary<string, int>();

		public static int PropertyToID(string name)
		{
			int id;
			if (!_propertyIds.TryGetValue(name, out id))
				_propertyIds[name] = id = _propertyIds.Count + 1;
			return id;
		}
	}

	public class ShaderVariantCollection : Object
	{
		// Nothing to compile here.
		public void WarmUp()
		{
		}
	}

	public class Material : Object
	{
		public Material(Shader shader)
		{
			this.shader = shader;
		}

		public Material(Material source)
		{
			name = source.name;
			shader = source.shader;
			mainTexture = source.mainTexture;
		}

		public Shader shader { get; set; }

		public Texture mainTexture { get; set; }

		public void SetFloat(int nameID, float value)
		{
		}

		public void SetFloat(string name, float value)
		{
		}

		public void SetVector(int nameID, Vector4 value)
		{
		}

		public void SetVector(string name, Vector4 value)
		{
		}

		// A pass can be set up only with a shader; nothing is drawn with it.
		public bool SetPass(int pass)
		{
			return shader != null;
		}
	}

	public class MaterialPropertyBlock
	{
		public void Clear()
		{
		}

		public void SetFloat(int nameID, float value)
		{
		}

		public void SetVector(int nameID, Vector4 value)
		{
		}

		public void SetVector(string name, Vector4 value)
		{
		}

		public void SetColor(int nameID, Color value)
		{
		}

		public void SetTexture(string name, Texture value)
		{
		}
	}
}
