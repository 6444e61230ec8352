// Stand-in for the engine's part: physics components (Rigidbody, Collider, BoxCollider, SphereCollider,
// MeshCollider) and LayerMask. There is no physics simulation: bodies and colliders hold their state;
// a force applied to a dynamic body changes its velocity as one fixed step would.
namespace UnityEngine
{
	public class Rigidbody : Component
	{
		public Vector3 velocity;
		public Vector3 centerOfMass;
		public float mass = 1f;
		public float drag;
		public float angularDrag = 0.05f;
		public bool isKinematic;
		public bool freezeRotation;

		public void AddForceAtPosition(Vector3 force, Vector3 position)
		{
			if (!isKinematic && mass > 0f) velocity += force / mass * Time.fixedDeltaTime;
		}

		public void AddTorque(Vector3 torque) { }
	}

	public class Collider : Component
	{
		public bool enabled = true;
	}

	public class BoxCollider : Collider
	{
		public Vector3 center;
		public Vector3 size = Vector3.one;
	}

	public class SphereCollider : Collider
	{
		public float radius = 0.5f;
	}

	public class MeshCollider : Collider
	{
	}

	public struct LayerMask
	{
		// The layers of this project: the engine's built-in ones and the named ones the scripts look up.
		static readonly string[] msNames = { "Default", "TransparentFX", "Ignore Raycast", "", "Water", "UI", "", "", "Mobs", "HoloBase" };

		public static string LayerToName(int layer) { return layer >= 0 && layer < msNames.Length ? msNames[layer] : ""; }

		public static int NameToLayer(string layerName)
		{
			if (string.IsNullOrEmpty(layerName)) return -1;
			return System.Array.IndexOf(msNames, layerName);
		}
	}
}
