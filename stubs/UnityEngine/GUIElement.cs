// Stands in for Unity's GUIElement, GUIText and GUITexture: screen-space texts and images placed by their transform.
namespace UnityEngine
{
	public class GUIElement : Behaviour { }

	public sealed class GUIText : GUIElement
	{
		Material textMaterial;
		public string text = "";
		public Vector2 pixelOffset;
		public Font font;
		public int fontSize;

		public Material material
		{
			get { return textMaterial ?? (textMaterial = new Material()); }
			set { textMaterial = value; }
		}
	}

	public sealed class GUITexture : GUIElement
	{
		public Texture texture;
		public Rect pixelInset;
		public Color color = new Color(0.5f, 0.5f, 0.5f, 0.5f);

		// The transform's position is a viewport point; its scale a share of the screen; pixelInset adds pixels (origin bottom left).
		public Rect GetScreenRect()
		{
			Vector3 p = transform.position, s = transform.localScale;
			float w = Screen.width, h = Screen.height;
			return new Rect(p.x * w - s.x * w / 2f + pixelInset.x, p.y * h - s.y * h / 2f + pixelInset.y,
				s.x * w + pixelInset.width, s.y * h + pixelInset.height);
		}

		public bool HitTest(Vector3 screenPosition) { return GetScreenRect().Contains(screenPosition); }
	}
}
