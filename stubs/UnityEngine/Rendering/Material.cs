// Stand-in for the Unity engine's Material, MaterialPropertyBlock, Shader and ShaderVariantCollection: they
// hold the shader, textures and property values set on them; nothing is compiled or drawn. Shader property
// ids are numbered in the order names are first asked for, one id per name.
using System.Collections.Generic;

namespace UnityEngine
{
	public class Shader : Object
	{
		static readonly Dictionary<string, int> _propertyIds = new Dictionary<string, int>();

		public static int PropertyToID(string name)
		{
			lock (_propertyIds)
			{
				int id;
				if (!_propertyIds.TryGetValue(name, out id))
					_propertyIds[name] = id = _propertyIds.Count + 1;
				return id;
			}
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
		// The property values, held as a block holds them.
		readonly MaterialPropertyBlock _values;

		public Material(Shader shader)
		{
			this.shader = shader;
			_values = new MaterialPropertyBlock();
		}

		public Material(Material source)
		{
			name = source.name;
			shader = source.shader;
			mainTexture = source.mainTexture;
			_values = new MaterialPropertyBlock(source._values);
		}

		public Shader shader { get; set; }

		public Texture mainTexture { get; set; }

		public void SetFloat(int nameID, float value)
		{
			_values.SetFloat(nameID, value);
		}

		public void SetFloat(string name, float value)
		{
			SetFloat(Shader.PropertyToID(name), value);
		}

		public void SetVector(int nameID, Vector4 value)
		{
			_values.SetVector(nameID, value);
		}

		public void SetVector(string name, Vector4 value)
		{
			_values.SetVector(name, value);
		}

		// A pass can be set up only with a shader; nothing is drawn with it.
		public bool SetPass(int pass)
		{
			return shader != null;
		}
	}

	public class MaterialPropertyBlock
	{
		readonly Dictionary<int, object> _values = new Dictionary<int, object>();

		public MaterialPropertyBlock()
		{
		}

		internal MaterialPropertyBlock(MaterialPropertyBlock source)
		{
			foreach (KeyValuePair<int, object> pair in source._values)
				_values[pair.Key] = pair.Value;
		}

		public void Clear()
		{
			_values.Clear();
		}

		public void SetFloat(int nameID, float value)
		{
			_values[nameID] = value;
		}

		public void SetVector(int nameID, Vector4 value)
		{
			_values[nameID] = value;
		}

		public void SetVector(string name, Vector4 value)
		{
			SetVector(Shader.PropertyToID(name), value);
		}

		public void SetColor(int nameID, Color value)
		{
			_values[nameID] = value;
		}

		public void SetTexture(string name, Texture value)
		{
			_values[Shader.PropertyToID(name)] = value;
		}
	}
}
