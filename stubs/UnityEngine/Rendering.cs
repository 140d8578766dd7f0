// Stands in for Unity's rendering assets and renderers: Material, Shader, Texture, Texture2D, Font, Renderer (state kept, nothing drawn).
using System;
using System.Collections.Generic;

namespace UnityEngine
{
	public enum FilterMode { Point, Bilinear, Trilinear }

	public class Texture : Object
	{
		public FilterMode filterMode = FilterMode.Bilinear;
		public virtual int width { get { return 0; } }
		public virtual int height { get { return 0; } }
	}

	public sealed class Texture2D : Texture
	{
		readonly int w, h;

		// A blank placeholder for missing art has a size, so that what is laid out by it can be seen and pressed.
		internal Texture2D() : this(64, 64) { }

		public Texture2D(int width, int height)
		{
			w = width;
			h = height;
		}

		public override int width { get { return w; } }
		public override int height { get { return h; } }
	}

	public sealed class Shader : Object
	{
		public static int globalMaximumLOD = int.MaxValue;

		// Nothing to warm up without a renderer.
		public static void WarmupAllShaders() { }
	}

	// Remembers the colours, floats and main texture set on it; an unset colour reads clear, as a missing property does.
	public sealed class Material : Object
	{
		public Texture mainTexture;
		public Vector2 mainTextureOffset, mainTextureScale = Vector2.one;
		Dictionary<string, Color> colors = new Dictionary<string, Color>();
		Dictionary<string, float> floats = new Dictionary<string, float>();
		Dictionary<string, Vector4> vectors = new Dictionary<string, Vector4>();

		// A blank placeholder material, white as Unity's default one.
		internal Material() { SetColor("_Color", Color.white); }

		public Material(Material source)
		{
			name = source.name;
			mainTexture = source.mainTexture;
			mainTextureOffset = source.mainTextureOffset;
			mainTextureScale = source.mainTextureScale;
			colors = new Dictionary<string, Color>(source.colors);
			floats = new Dictionary<string, float>(source.floats);
			vectors = new Dictionary<string, Vector4>(source.vectors);
		}

		public Color color { get { return GetColor("_Color"); } set { SetColor("_Color", value); } }

		public void SetColor(string propertyName, Color color) { colors[propertyName] = color; }
		public Color GetColor(string propertyName) { Color c; return colors.TryGetValue(propertyName, out c) ? c : new Color(0f, 0f, 0f, 0f); }
		public void SetFloat(string propertyName, float value) { floats[propertyName] = value; }
		public float GetFloat(string propertyName) { float f; return floats.TryGetValue(propertyName, out f) ? f : 0f; }
		public void SetVector(string propertyName, Vector4 vector) { vectors[propertyName] = vector; }

		// Without a shader, the material has the properties that were set on it.
		public bool HasProperty(string propertyName)
		{
			return colors.ContainsKey(propertyName) || floats.ContainsKey(propertyName) || vectors.ContainsKey(propertyName)
				|| propertyName == "_MainTex" && mainTexture != null;
		}
	}

	public sealed class Font : Object
	{
		public Material material = new Material();
	}

	// material gives this renderer its own copy of the shared material, made on first use, as in Unity.
	public class Renderer : Component
	{
		Material shared;
		[NonSerialized] Material instance;

		public Material sharedMaterial { get { return shared; } set { shared = value; } }

		public Material material
		{
			get
			{
				if (instance == null || shared != instance)
				{
					if (shared == null)
						return null;
					instance = new Material(shared);
					instance.name = shared.name + " (Instance)";
					shared = instance;
				}
				return instance;
			}
			set { shared = instance = value; }
		}
	}

	public class SkinnedMeshRenderer : Renderer { }
}
