// Stand-in for the game itself: a scene holding the local player's rig, a frame loop at 90 frames
// a second that moves the player and calls the loaded mods, and the game events a player causes
// (hits, damage, death, respawn, movement, falls, avatar swaps, the radial menu, finger pokes).
// A plain stand-in that lets the mod's code run; it simulates no physics beyond what is named.
using System;
using System.Linq;
using BoneLib;
using Il2CppSLZ.Marrow;
using Il2CppSLZ.Marrow.Menu;
using MelonLoader;
using UnityEngine;
using Avatar = Il2CppSLZ.VRMK.Avatar;

namespace StandInGame
{
    public static class Game
    {
        public const float FrameRate = 90f;

        /// <summary>
        /// Where each avatar bone stands on a rig at the origin facing +z: the left forearm is
        /// raised in front of the chest, the right arm hangs.
        /// </summary>
        private static readonly (HumanBodyBones Bone, Vector3 Position)[] BoneLayout =
        {
            (HumanBodyBones.Hips, new Vector3(0f, 1.0f, 0f)),
            (HumanBodyBones.Chest, new Vector3(0f, 1.3f, 0f)),
            (HumanBodyBones.Head, new Vector3(0f, 1.62f, 0f)),
            (HumanBodyBones.LeftUpperArm, new Vector3(-0.2f, 1.42f, 0f)),
            (HumanBodyBones.LeftLowerArm, new Vector3(-0.25f, 1.15f, 0.08f)),
            (HumanBodyBones.LeftHand, new Vector3(-0.18f, 1.2f, 0.3f)),
            (HumanBodyBones.LeftIndexIntermediate, new Vector3(-0.18f, 1.2f, 0.36f)),
            (HumanBodyBones.LeftIndexDistal, new Vector3(-0.18f, 1.2f, 0.385f)),
            (HumanBodyBones.RightUpperArm, new Vector3(0.2f, 1.42f, 0f)),
            (HumanBodyBones.RightLowerArm, new Vector3(0.25f, 1.15f, 0f)),
            (HumanBodyBones.RightHand, new Vector3(0.27f, 0.9f, 0.02f)),
            (HumanBodyBones.RightIndexIntermediate, new Vector3(0.27f, 0.83f, 0.03f)),
            (HumanBodyBones.RightIndexDistal, new Vector3(0.27f, 0.805f, 0.03f)),
            (HumanBodyBones.LeftUpperLeg, new Vector3(-0.1f, 0.92f, 0f)),
            (HumanBodyBones.LeftLowerLeg, new Vector3(-0.1f, 0.5f, 0f)),
            (HumanBodyBones.LeftFoot, new Vector3(-0.1f, 0.08f, 0.05f)),
            (HumanBodyBones.RightUpperLeg, new Vector3(0.1f, 0.92f, 0f)),
            (HumanBodyBones.RightLowerLeg, new Vector3(0.1f, 0.5f, 0f)),
            (HumanBodyBones.RightFoot, new Vector3(0.1f, 0.08f, 0.05f))
        };

        /// <summary>
        /// The bone each body-part collider of the physics rig sits on.
        /// </summary>
        private static readonly (PlayerDamageReceiver.BodyPart Part, HumanBodyBones Bone)[] ColliderLayout =
        {
            (PlayerDamageReceiver.BodyPart.Head, HumanBodyBones.Head),
            (PlayerDamageReceiver.BodyPart.Chest, HumanBodyBones.Chest),
            (PlayerDamageReceiver.BodyPart.Pelvis, HumanBodyBones.Hips),
            (PlayerDamageReceiver.BodyPart.ArmLeft, HumanBodyBones.LeftLowerArm),
            (PlayerDamageReceiver.BodyPart.ArmRight, HumanBodyBones.RightLowerArm),
            (PlayerDamageReceiver.BodyPart.LegLeft, HumanBodyBones.LeftLowerLeg),
            (PlayerDamageReceiver.BodyPart.LegRight, HumanBodyBones.RightLowerLeg)
        };

        private static int _sceneCount;
        private static float _moveSpeed;
        private static float? _jumpSpeed;

        private static RigManager Rig => Player.RigManager;
        private static Player_Health Health => Rig.GetComponent<Player_Health>();
        private static Rigidbody Body => Rig.physicsRig.GetComponent<Rigidbody>();
        private static PopUpMenuView PopUp => Rig.GetComponentInChildren<PopUpMenuView>(true);

        /// <summary>
        /// Loads the mod as MelonLoader does, then opens the first scene.
        /// </summary>
        public static void Start(string modAssemblyPath)
        {
            MelonMod.Load(modAssemblyPath);
            LoadScene("Start");
        }

        /// <summary>
        /// Destroys every object of the old scene, spawns a new rig and tells the mods.
        /// </summary>
        public static void LoadScene(string sceneName)
        {
            foreach (GameObject go in Resources.FindObjectsOfTypeAll<GameObject>().Where(g => g.transform.parent == null))
            {
                UnityEngine.Object.Destroy(go);
            }
            UnityEngine.Object.DropDestroyed();
            _moveSpeed = 0f;
            _jumpSpeed = null;
            SpawnRig();
            int buildIndex = _sceneCount++;
            foreach (MelonMod mod in MelonMod.RegisteredMelons) mod.OnSceneWasLoaded(buildIndex, sceneName);
        }

        /// <summary>
        /// Runs frames for the given time, at least one.
        /// </summary>
        public static void Wait(float seconds)
        {
            int frames = Math.Max(1, (int)Math.Round(seconds * FrameRate));
            for (int i = 0; i < frames; i++) Frame(null);
        }

        /// <summary>
        /// One frame: the clock advances, the game moves the body (horizontal speed from the
        /// player's input, vertical speed as given, else a pending jump, else none), then every
        /// mod's OnUpdate runs.
        /// </summary>
        private static void Frame(float? verticalSpeed)
        {
            float dt = 1f / FrameRate;
            Time.Advance(dt);
            float vy = verticalSpeed ?? _jumpSpeed ?? 0f;
            _jumpSpeed = null;
            Body.velocity = new Vector3(0f, vy, _moveSpeed);
            Rig.transform.position += new Vector3(0f, 0f, _moveSpeed * dt);
            foreach (MelonMod mod in MelonMod.RegisteredMelons) mod.OnUpdate();
        }

        public static void Hit(PlayerDamageReceiver.BodyPart part, float damage, AttackType kind)
        {
            PlayerDamageReceiver receiver = Rig.GetComponentsInChildren<PlayerDamageReceiver>(true).First(r => r.bodyPart == part);
            Collider collider = receiver.GetComponent<Collider>();
            receiver.ReceiveAttack(new Attack { damage = damage, attackType = kind, collider = collider, origin = collider.bounds.center });
        }

        /// <summary>
        /// A shot the game hands to the player's health with only its origin known.
        /// </summary>
        public static void Shoot(Vector3 origin, float damage, AttackType kind)
        {
            Health.ReceiveAttack(new Attack { damage = damage, attackType = kind, origin = origin });
        }

        public static void Damage(float amount) => Health.TakeDamage(amount);

        /// <summary>
        /// Lowers the game's health without calling any of its methods.
        /// </summary>
        public static void Drain(float amount) => Health.curr_Health = Math.Max(0f, Health.curr_Health - amount);

        public static void Heal() => Health.curr_Health = Health.max_Health;

        public static void Die() => Health.Death();

        public static void Respawn() => Health.Respawn();

        public static void Move(float speed) => _moveSpeed = speed;

        public static void Jump(float speed) => _jumpSpeed = speed;

        /// <summary>
        /// Falls at the given speed for half a second of frames, then lands.
        /// </summary>
        public static void Fall(float speed)
        {
            for (int i = 0; i < (int)(FrameRate / 2f); i++) Frame(-speed);
            Frame(0f);
        }

        /// <summary>
        /// Replaces the rig's avatar by a new one of the same bone layout.
        /// </summary>
        public static void SwapAvatar(string avatarName)
        {
            UnityEngine.Object.Destroy(Rig.avatar.gameObject);
            Rig.avatar = BuildAvatar(Rig.transform, avatarName);
        }

        public static void SetTrigger(bool held)
        {
            Rig.controllerRig.leftController.triggerHeld = held;
            Rig.controllerRig.rightController.triggerHeld = held;
        }

        /// <summary>
        /// Opens the radial menu on its main page, or closes it.
        /// </summary>
        public static void SetRadialOpen(bool open)
        {
            PopUp.gameObject.SetActive(open);
            if (open) PopUp.radialPageView.Render(PopUp.mainPage);
        }

        /// <summary>
        /// The item of the open radial page with that name, or null.
        /// </summary>
        public static PageItem FindRadialItem(string itemName)
        {
            PageView view = PopUp.radialPageView;
            if (!view.gameObject.activeInHierarchy || view.page == null) return null;
            return view.page.items.FirstOrDefault(i => i.name == itemName);
        }

        /// <summary>
        /// Points the hand at an item of the open radial page, or at nothing.
        /// </summary>
        public static void PointRadial(PageItem item) => PopUp.radialPageView.pointedItem = item;

        /// <summary>
        /// An active object of the scene with that name, or null.
        /// </summary>
        public static GameObject FindActive(string objectName)
        {
            return Resources.FindObjectsOfTypeAll<GameObject>().FirstOrDefault(g => g.name == objectName && g.activeInHierarchy);
        }

        /// <summary>
        /// Brings the right index fingertip, pointing into the target, to 5 cm in front of its face
        /// for a frame, 1 cm through it for a frame, and 5 cm in front again for a frame, then
        /// lowers the finger.
        /// </summary>
        public static void Poke(Transform target)
        {
            Transform finger = Rig.avatar.animator.GetBoneTransform(HumanBodyBones.RightIndexDistal);
            Vector3 restPosition = finger.localPosition;
            Quaternion restRotation = finger.localRotation;
            Vector3 face = target.position;
            Vector3 inward = target.forward;
            finger.rotation = target.rotation;
            foreach (float depth in new[] { -0.05f, 0.01f, -0.05f })
            {
                // The distal bone ends 1.6 cm short of the fingertip.
                finger.position = face + inward * (depth - 0.016f);
                Frame(null);
            }
            finger.localPosition = restPosition;
            finger.localRotation = restRotation;
        }

        private static void SpawnRig()
        {
            GameObject root = new GameObject("[RigManager (Default)]");
            RigManager rig = root.AddComponent<RigManager>();
            root.AddComponent<Player_Health>();
            rig.avatar = BuildAvatar(root.transform, "Default");

            GameObject phys = AddChild(root.transform, "PhysicsRig", Vector3.zero);
            rig.physicsRig = phys.AddComponent<PhysicsRig>();
            phys.AddComponent<Rigidbody>();
            rig.physicsRig.leftHand = AddHand(phys.transform, "Hand (left)", BonePosition(HumanBodyBones.LeftHand));
            rig.physicsRig.rightHand = AddHand(phys.transform, "Hand (right)", BonePosition(HumanBodyBones.RightHand));
            foreach (var (part, bone) in ColliderLayout)
            {
                GameObject col = AddChild(phys.transform, "Collider_" + part, BonePosition(bone));
                col.AddComponent<Collider>();
                col.AddComponent<PlayerDamageReceiver>().bodyPart = part;
            }

            GameObject ctrl = AddChild(root.transform, "ControllerRig", Vector3.zero);
            rig.controllerRig = ctrl.AddComponent<ControllerRig>();
            GameObject head = AddChild(ctrl.transform, "Head", new Vector3(0f, 1.65f, 0f));
            head.AddComponent<Camera>();
            rig.controllerRig.head = head.transform;
            rig.controllerRig.leftController = AddChild(ctrl.transform, "LeftController", BonePosition(HumanBodyBones.LeftHand)).AddComponent<BaseController>();
            rig.controllerRig.rightController = AddChild(ctrl.transform, "RightController", BonePosition(HumanBodyBones.RightHand)).AddComponent<BaseController>();

            GameObject popUpGo = AddChild(root.transform, "PopUpMenu", new Vector3(0f, 1.45f, 0.45f));
            PopUpMenuView popUp = popUpGo.AddComponent<PopUpMenuView>();
            popUp.radialPageView = AddChild(popUpGo.transform, "RadialPageView", new Vector3(0f, 1.45f, 0.45f)).AddComponent<PageView>();
            popUp.mainPage = new MenuPage();
            popUp.mainPage.items.Add(new PageItem("Inventory", Direction.North, MenuAction("Inventory")));
            popUp.mainPage.items.Add(new PageItem("Preferences", Direction.East, MenuAction("Preferences")));
            popUp.mainPage.items.Add(new PageItem("Levels", Direction.West, MenuAction("Levels")));
            popUpGo.SetActive(false);

            Player.RigManager = rig;
        }

        private static Il2CppSystem.Action MenuAction(string itemName)
        {
            return new Il2CppSystem.Action(() => Console.WriteLine($"[Game] Opened {itemName}."));
        }

        private static Avatar BuildAvatar(Transform rigRoot, string avatarName)
        {
            GameObject go = AddChild(rigRoot, avatarName, Vector3.zero);
            Avatar avatar = go.AddComponent<Avatar>();
            avatar.animator = go.AddComponent<Animator>();
            foreach (var (bone, position) in BoneLayout)
            {
                avatar.animator.Bones[bone] = AddChild(go.transform, bone.ToString(), position).transform;
            }
            return avatar;
        }

        private static Hand AddHand(Transform parent, string handName, Vector3 position)
        {
            GameObject go = AddChild(parent, handName, position);
            ConfigurableJoint joint = go.AddComponent<ConfigurableJoint>();
            joint.angularXDrive = new JointDrive { positionSpring = 5000f };
            joint.angularYZDrive = new JointDrive { positionSpring = 5000f };
            return go.AddComponent<Hand>();
        }

        private static Vector3 BonePosition(HumanBodyBones bone) => BoneLayout.First(b => b.Bone == bone).Position;

        /// <summary>
        /// A new object under the parent, placed at a world position.
        /// </summary>
        private static GameObject AddChild(Transform parent, string objectName, Vector3 worldPosition)
        {
            GameObject go = new GameObject(objectName);
            go.transform.SetParent(parent, false);
            go.transform.position = worldPosition;
            return go;
        }
    }
}
