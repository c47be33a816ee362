// Stand-in for Unity's engine components and assets (Time, Rigidbody, Collider, ConfigurableJoint,
// Camera, Canvas, Texture2D, Sprite, Font, Animator): plain data holders and lookups, with only
// the members the mod, the start and the tests call. Nothing is simulated or drawn.
using System.Collections.Generic;
using System.Linq;

namespace UnityEngine
{
    /// <summary>
    /// Frame clock, advanced by the stand-in game once per frame. Time never scales, so scaled and
    /// unscaled values agree.
    /// </summary>
    public static class Time
    {
        private static double _elapsed;

        public static float unscaledTime => (float)_elapsed;
        public static float deltaTime { get; private set; }
        public static float unscaledDeltaTime => deltaTime;

        internal static void Advance(float dt)
        {
            _elapsed += dt;
            deltaTime = dt;
        }
    }

    public class Rigidbody : Component
    {
        public Vector3 velocity { get; set; }
    }

    /// <summary>
    /// A box collider centred on its transform.
    /// </summary>
    public class Collider : Component
    {
        public Vector3 size { get; set; } = new Vector3(0.12f, 0.12f, 0.12f);

        public Bounds bounds => new Bounds(transform.position, size);

        public Vector3 ClosestPoint(Vector3 position) => bounds.ClosestPoint(position);
    }

    public struct JointDrive
    {
        public float positionSpring;
    }

    public class ConfigurableJoint : Component
    {
        public JointDrive angularXDrive { get; set; }
        public JointDrive angularYZDrive { get; set; }
    }

    public class Camera : Behaviour
    {
        /// <summary>
        /// The first live camera on an active object, or null.
        /// </summary>
        public static Camera main => Resources.FindObjectsOfTypeAll<Camera>().FirstOrDefault(c => c.gameObject.activeInHierarchy);
    }

    public enum RenderMode
    {
        WorldSpace = 2
    }

    public class Canvas : Behaviour
    {
        public RenderMode renderMode { get; set; }
        public int sortingOrder { get; set; }
    }

    public enum TextAnchor
    {
        MiddleLeft = 3,
        MiddleCenter = 4,
        MiddleRight = 5
    }

    public class Texture2D : Object
    {
        private static Texture2D _white;

        public Texture2D(int width, int height)
        {
            this.width = width;
            this.height = height;
        }

        public int width { get; }
        public int height { get; }

        /// <summary>
        /// The engine's shared 4 × 4 white texture.
        /// </summary>
        public static Texture2D whiteTexture => _white ??= new Texture2D(4, 4) { name = "UnityWhite" };
    }

    public class Sprite : Object
    {
        public Texture2D texture { get; private set; }

        public static Sprite Create(Texture2D texture, Rect rect, Vector2 pivot)
        {
            return new Sprite { texture = texture, name = texture.name };
        }
    }

    public class Font : Object
    {
        public static Font CreateDynamicFontFromOSFont(string fontname, int size)
        {
            return new Font { name = fontname };
        }
    }

    /// <summary>
    /// Unity's humanoid bone ids, with Unity's numbers; only the bones the rig maps.
    /// </summary>
    public enum HumanBodyBones
    {
        Hips = 0,
        LeftUpperLeg = 1,
        RightUpperLeg = 2,
        LeftLowerLeg = 3,
        RightLowerLeg = 4,
        LeftFoot = 5,
        RightFoot = 6,
        Chest = 8,
        Head = 10,
        LeftUpperArm = 13,
        RightUpperArm = 14,
        LeftLowerArm = 15,
        RightLowerArm = 16,
        LeftHand = 17,
        RightHand = 18,
        LeftIndexIntermediate = 28,
        LeftIndexDistal = 29,
        RightIndexIntermediate = 43,
        RightIndexDistal = 44
    }

    public class Animator : Behaviour
    {
        /// <summary>
        /// The humanoid mapping of the avatar this animator drives, filled when the avatar is built.
        /// </summary>
        internal readonly Dictionary<HumanBodyBones, Transform> Bones = new Dictionary<HumanBodyBones, Transform>();

        public Transform GetBoneTransform(HumanBodyBones humanBoneId)
        {
            return Bones.TryGetValue(humanBoneId, out Transform t) && t != null ? t : null;
        }
    }
}
