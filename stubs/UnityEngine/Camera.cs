// Stands in for Unity's Camera: a perspective camera over the whole screen, projecting with its transform and field of view.
namespace UnityEngine
{
	public sealed class Camera : Behaviour
	{
		public float fieldOfView = 60f;

		public int pixelWidth { get { return Screen.width; } }
		public int pixelHeight { get { return Screen.height; } }
		public float aspect { get { return (float)pixelWidth / pixelHeight; } }

		// The main camera: the first enabled one on an active object (a scene here has one camera and no tags).
		public static Camera main
		{
			get
			{
				foreach (Camera cam in FindObjectsOfType(typeof(Camera)))
					if (cam.enabled)
						return cam;
				return null;
			}
		}

		// The tangent of half the field of view.
		float tan { get { return Mathf.Sin(fieldOfView * Mathf.Deg2Rad / 2f) / Mathf.Cos(fieldOfView * Mathf.Deg2Rad / 2f); } }

		// Screen pixels from the bottom left; z is the distance in front of the camera.
		public Vector3 WorldToScreenPoint(Vector3 position)
		{
			Vector3 p = Quaternion.Inverse(transform.rotation) * (position - transform.position);
			return new Vector3((p.x / (p.z * tan * aspect) + 1f) / 2f * pixelWidth, (p.y / (p.z * tan) + 1f) / 2f * pixelHeight, p.z);
		}

		public Vector3 ScreenToWorldPoint(Vector3 position)
		{
			Vector3 p = new Vector3((position.x / pixelWidth * 2f - 1f) * tan * aspect * position.z, (position.y / pixelHeight * 2f - 1f) * tan * position.z, position.z);
			return transform.position + transform.rotation * p;
		}
	}
}
