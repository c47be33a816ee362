/*
 * Intercepts the game's damage, death and respawn methods on the local player through Harmony
 * patches attached to types found by name at startup, and routes each hit to a body zone by member
 * text, object names or the nearest avatar bone. ApplyLimbDamage holds the zone rules, and
 * SyncAndCaptureVanillaHealth writes the zone total back into the game's health each frame while
 * turning any drop the patches missed into zone damage. OnUpdate then runs stamina and speed
 * scaling, bleed and fall ticks, regen, hand joint springs, head-mounted tints and the wrist
 * panel, in that order, all against shared static state indexed by (int)BodyZone. The panel is
 * built lazily, placed over the left hand and pressed by fingertip position, and opens from a BODY
 * HP item injected into the game's radial menu or from the BoneMenu page. Scene loads, rig changes
 * and detected respawns clear the cached objects and reset the zones.
 */
using BoneLib;
using BoneLib.BoneMenu;
using HarmonyLib;
using Il2CppInterop.Runtime;
using Il2CppInterop.Runtime.InteropTypes;
using Il2CppSLZ.Marrow;
using Il2CppSLZ.VRMK;
using MelonLoader;
using System;
using System.Collections.Generic;
using System.Reflection;
using UnityEngine;
using UnityEngine.UI;

namespace LimbsPlus
{
    /// <summary>
    /// MelonLoader creates the single instance of this mod. Nearly every member is static, so the
    /// instance mainly supplies LoggerInstance and HarmonyInstance, which static code reaches
    /// through Instance.
    /// </summary>
    public class Main : MelonMod
    {
        /// <summary>
        /// Assigned first in OnInitializeMelon. Static helpers log through Instance?., so a call
        /// made before then stays silent instead of throwing.
        /// </summary>
        public static Main Instance { get; private set; }

        // Configuration Toggles
        public static bool IsEnabled = true;
        /// <summary>
        /// When true, UpdateStaminaAndMovement pins stamina to the maximum every frame, and the
        /// exhaustion speed penalty can never apply.
        /// </summary>
        public static bool InfiniteStamina = false;
        /// <summary>
        /// Scales BaseMaxStamina through GetMaxStamina, which floors the multiplier at 0.25, so a
        /// value of 0 still yields 25 stamina. UseStaminaBooster overwrites this value with 2.0.
        /// </summary>
        public static float StaminaMaxMultiplier = 1f;
        /// <summary>
        /// Gates ProcessUninjuredLimbRegen. The status banner lists REGEN whenever this is on.
        /// </summary>
        public static bool EnableLimbRegen = true;
        /// <summary>
        /// Multiplies BaseLimbRegenPerSec. The regen pass floors it at 0.1, so the slowest possible
        /// rate is 0.065 HP per second.
        /// </summary>
        public static float LimbRegenSpeedMultiplier = 1f;

        // Injury Medical Cooldown Timers
        private static float _bandageCooldownUntil = -10f;
        /// <summary>
        /// Each medical item stores the unscaled time at which its own cooldown ends. -10 lies in
        /// the past at startup, so every item begins ready, and ResetAllLimbs restores that value.
        /// </summary>
        private static float _tourniquetCooldownUntil = -10f;
        private static float _splintCooldownUntil = -10f;
        private static float _painkillerCooldownUntil = -10f;
        private static float _boosterCooldownUntil = -10f;
        /// <summary>
        /// Shared lock set by every successful item use. CheckMedReady tests it before the item's
        /// own cooldown, so any item blocks all the others for GlobalMedUseLockDuration seconds.
        /// </summary>
        private static float _globalMedBusyUntil = -10f;

        /// <summary>
        /// Limb regen in HP per second at multiplier 1. The same constant also serves as the
        /// interval in seconds between sprint damage ticks on a broken leg, and as the stamina
        /// regen factor when the thorax is blacked.
        /// </summary>
        private const float BaseLimbRegenPerSec = 0.65f;
        /// <summary>
        /// Cooldown lengths in seconds, counted on unscaled time, so they keep running while game
        /// time is slowed or stopped.
        /// </summary>
        private const float BandageCooldownDuration = 6f;
        private const float TourniquetCooldownDuration = 8f;
        private const float SplintCooldownDuration = 10f;
        private const float PainkillerCooldownDuration = 15f;
        private const float BoosterCooldownDuration = 20f;
        /// <summary>
        /// Length of the shared hands-busy lock. It is shorter than every per-item cooldown, so it
        /// only matters when switching between different items.
        /// </summary>
        private const float GlobalMedUseLockDuration = 1.8f;
        /// <summary>
        /// Stamina maximum at multiplier 1. SyncAndCaptureVanillaHealth also borrows it as the
        /// fallback maximum when the game's max health is unreadable or at most 1.
        /// </summary>
        private const float BaseMaxStamina = 100f;

        /// <summary>
        /// Current energy, kept between 0 and GetMaxStamina() by UpdateStaminaAndMovement.
        /// </summary>
        private static float _currentStamina = BaseMaxStamina;
        /// <summary>
        /// While unscaled time is below this, the player counts as exhausted even after stamina
        /// starts refilling. It is pushed 2.5 s ahead on every drained frame that ends at or below
        /// 0.1.
        /// </summary>
        private static float _staminaExhaustedUntil = -10f;
        /// <summary>
        /// Horizontal speed of the physics rig's first Rigidbody, stored each frame by
        /// UpdateStaminaAndMovement.
        /// </summary>
        private static float _currentHorizSpeed = 0f;

        // Limb Zones Indexes
        // 0: HEAD, 1: THORAX, 2: STOMACH, 3: LEFT_ARM, 4: RIGHT_ARM, 5: LEFT_LEG, 6: RIGHT_LEG
        private static readonly string[] ZoneLabels = { "HEAD", "THORAX", "STOMACH", "LEFT ARM", "RIGHT ARM", "LEFT LEG", "RIGHT LEG" };
        /// <summary>
        /// Fixed per-zone maxima indexed by (int)BodyZone. They sum to 440, the total shown on the
        /// panel and in the hit log.
        /// </summary>
        private static readonly float[] MaxZoneHp = { 35f, 85f, 70f, 60f, 60f, 65f, 65f };
        /// <summary>
        /// Mutable zone HP, which ResetAllLimbs sets back to a copy of MaxZoneHp. A value at or
        /// below 0.01 counts as blacked: such a zone no longer regenerates, and any further damage
        /// to it is passed on as overflow.
        /// </summary>
        private static readonly float[] CurrentZoneHp = { 35f, 85f, 70f, 60f, 60f, 65f, 65f };

        /// <summary>
        /// Per-zone injury flags. A zone holds at most one bleed level: an arterial roll clears the
        /// light flag, and the light roll is skipped while arterial is set.
        /// </summary>
        private static readonly bool[] LightBleeds = new bool[7];
        private static readonly bool[] ArterialBleeds = new bool[7];
        /// <summary>
        /// Hit rolls only ever set the arm and leg entries. Leg fractures also come from hard
        /// landings.
        /// </summary>
        private static readonly bool[] Fractures = new bool[7];
        /// <summary>
        /// Single generator used for every bleed, fracture and contusion roll.
        /// </summary>
        private static readonly System.Random Rng = new System.Random();

        // Timers
        private static float _painkillerUntilTime = -10f;
        /// <summary>
        /// Contusion end time. ApplyContusion only moves it later, never earlier.
        /// </summary>
        private static float _contusionUntilTime = -10f;
        /// <summary>
        /// Length of the most recent contusion. UpdateScreenEffects uses it to fade the red tint
        /// out as the end time approaches.
        /// </summary>
        private static float _contusionDuration = 10f;
        /// <summary>
        /// End time of the short red flash shown when any new injury appears.
        /// </summary>
        private static float _injuryBlurPulseUntil = -10f;

        /// <summary>
        /// Until this unscaled time, the damage prefixes swallow hits entirely and the sync step
        /// forces the game's health to mirror the zone total. It is set 3 s after a scene load, 2.5
        /// s after a new rig, and 1.5 s after an avatar swap or respawn.
        /// </summary>
        private static float _spawnGraceUntilTime = 0f;

        /// <summary>
        /// Next tick times for the two bleed levels. Both start at 0, so the first update processes
        /// a tick at once.
        /// </summary>
        private static float _nextLightBleedTime = 0f;
        private static float _nextArterialBleedTime = 0f;
        /// <summary>
        /// Next moment a sprinting broken leg may take its damage tick.
        /// </summary>
        private static float _nextSprintTickTime = 0f;
        /// <summary>
        /// Earliest time another hard landing can be scored; landings are scored at least 1 s
        /// apart.
        /// </summary>
        private static float _nextFallCheckTime = 0f;

        /// <summary>
        /// Phase of the limp wave in radians. It advances only while the player moves on a broken
        /// leg.
        /// </summary>
        private static float _limpPhase = 0f;
        /// <summary>
        /// Phase of the hand tremor. It advances at 22 rad/s every frame.
        /// </summary>
        private static float _tremorPhase = 0f;
        /// <summary>
        /// Largest downward speed seen in the current fall, in m/s. It is zero while grounded or
        /// rising.
        /// </summary>
        private static float _maxFallSpeed = 0f;

        // Sync & Death tracking
        private static float _lastSyncedVanillaHp = -1f;
        /// <summary>
        /// True from TriggerLimbDeath until a respawn is detected. While it is set, new damage,
        /// regen and bleed ticks are ignored.
        /// </summary>
        private static bool _isDeadHandled = false;
        /// <summary>
        /// Time at which death was handled. The sync waits 0.65 s past it before accepting restored
        /// game health as a respawn.
        /// </summary>
        private static float _deathHandledTime = -10f;
        /// <summary>
        /// Lets OnPlayerDeathPrefix pass the game's own Death call through. Without it, the game
        /// cannot end the local player's life.
        /// </summary>
        private static bool _allowVanillaDeath = false;
        /// <summary>
        /// True after speeds were scaled, so one more pass runs with multiplier 1 and writes the
        /// saved defaults back.
        /// </summary>
        private static bool _wasSpeedModified = false;

        // Attack Hit Zone Registry
        private static BodyZone _lastDetectedHitZone = BodyZone.Thorax;
        private static float _lastDetectedHitTime = -10f;
        private static bool _lastDetectedHitBallistic = true;
        /// <summary>
        /// Time at which ReceiveAttack last applied damage itself. A TakeDamage within 0.02 s of it
        /// is treated as the same hit and zeroed, so the hit is not counted twice.
        /// </summary>
        private static float _lastDirectAttackHandledTime = -10f;

        // Arm Tremor baselines
        private static readonly Dictionary<int, float> _defaultJointSprings = new Dictionary<int, float>();
        /// <summary>
        /// Original movement speeds, keyed by component instance id XOR the member name's hash, so
        /// one component can hold several speed members.
        /// </summary>
        private static readonly Dictionary<int, float> _defaultSpeedValues = new Dictionary<int, float>();

        // Receiver type list
        private static readonly List<Type> _damageReceiverTypes = new List<Type>();

        // Controller reflection cache
        private static bool _controllerReflectionCached = false;

        // Movement properties
        private static readonly string[] SpeedMemberNames = { "maxSpeed", "walkSpeed", "runSpeed", "sprintSpeed", "jogSpeed", "maxVelocity" };

        // Cached bones on hub avatar
        private static Transform _cachedRightIndexDistal;
        private static Transform _cachedLeftIndexDistal;

        // ==================== WristHub & XRay Mosaic HUD ====================
        private class PokeButtonEntry
        {
            public string Id;
            public RectTransform RootRt;
            public RectTransform VisualRt;
            public Image BgImage;
            public Outline BorderOutline;
            public Text LabelText;
            public Color BaseBgColor;
            public Color HoverBgColor;
            public Color BaseBorderColor;
            public Action OnPoke;
            public bool WasPressedLastFrame;
            public float PressAnimUntil;
        }

        /// <summary>
        /// One merged run of mosaic cells belonging to one zone. RefreshBodyPanelData recolours it
        /// each frame by Layer: layers 1, 3 and 4 follow the zone's health colour, while 2, 5, 6
        /// and 7 use fixed shades.
        /// </summary>
        private class MosaicBlock
        {
            public Image Img;
            public int Layer; // 1=Base, 2=Outline, 3-7=detail shades
        }

        /// <summary>
        /// Buttons in creation order. ProcessIndexFingerPoke tests each one every frame, and
        /// RefreshBodyPanelData finds them by Id.
        /// </summary>
        private static readonly List<PokeButtonEntry> _pokeButtons = new List<PokeButtonEntry>();
        /// <summary>
        /// Mosaic blocks per zone index. The lists are allocated once in OnInitializeMelon and
        /// cleared whenever the panel is rebuilt or the scene changes.
        /// </summary>
        private static readonly List<MosaicBlock>[] _zoneMosaicBlocks = new List<MosaicBlock>[7];

        /// <summary>
        /// Whether the wrist panel should be visible. Per-frame placement, refresh and poke
        /// handling run only while this is true.
        /// </summary>
        private static bool _isBodySectionOpen = false;
        /// <summary>
        /// False until the panel has been placed once since opening, so the first placement snaps
        /// into place instead of easing from a stale position.
        /// </summary>
        private static bool _hasWristPoseInitialized = false;
        /// <summary>
        /// Radial menu visibility on the previous frame, used to detect the menu appearing and
        /// closing.
        /// </summary>
        private static bool _wasRadialActiveLastFrame = false;
        /// <summary>
        /// Whether the BODY HP label was targeted on the latest frame the radial was open. It is
        /// read when the radial closes.
        /// </summary>
        private static bool _isBodySectorTargeted = false;
        /// <summary>
        /// Last time the label was targeted. It gives a 0.25 s grace, so letting go just after
        /// moving off the label still opens the panel.
        /// </summary>
        private static float _lastBodyTargetedTime = -10f;

        // Top Status & Legend rows
        private static Text _totalHpText;
        private static Text _energyValueText;
        private static Text _statusBannerText;

        // Row fillers
        private static readonly Image[] _zoneBarFills = new Image[7];
        private static readonly Text[] _zoneHpTexts = new Text[7];
        private static readonly GameObject[] _zoneBlackedIcons = new GameObject[7];
        private static readonly GameObject[] _zoneLightBleedIcons = new GameObject[7];
        private static readonly GameObject[] _zoneArterialIcons = new GameObject[7];
        private static readonly GameObject[] _zoneFractureIcons = new GameObject[7];

        /// <summary>
        /// Fill images of the energy and health bars. Their pivot sits at the left edge, so their x
        /// scale is the fill ratio.
        /// </summary>
        private static Image _energyBarFill;
        private static Image _healthBarFill;
        /// <summary>
        /// STN badge that exists only on the head card. It shows while a contusion is active.
        /// </summary>
        private static GameObject _headContusionIcon;

        /// <summary>
        /// Head-attached world-space canvas for the injury tints. It is built on first need and
        /// hidden whenever no effect is running.
        /// </summary>
        private static GameObject _screenFxRoot;
        private static Image _redTintOverlay;
        private static Image _pulseBlurOverlay;
        /// <summary>
        /// Edge strips in the order top, bottom, left, right, coloured together as a vignette.
        /// </summary>
        private static readonly Image[] _vignetteEdges = new Image[4];

        /// <summary>
        /// Earliest time any button may fire again. All buttons share it, and opening or closing
        /// the panel also sets it.
        /// </summary>
        private static float _pokeCooldownUntil = 0f;
        /// <summary>
        /// Earliest time the panel may open again, so the several open paths cannot fire together
        /// on one gesture.
        /// </summary>
        private static float _openCooldownUntil = 0f;

        // ==================== Reflection Caches ====================
        private static Il2CppSLZ.Marrow.RigManager _localRig;
        /// <summary>
        /// Avatar seen on the last update. A change clears the bone and speed caches but keeps all
        /// injuries.
        /// </summary>
        private static Il2CppSLZ.VRMK.Avatar _lastLocalAvatar;

        /// <summary>
        /// Members of the game's Attack type, found by name. For each value both a property and a
        /// field are looked up; readers use the property when it exists and fall back to the field.
        /// </summary>
        private static Type _attackType;
        private static PropertyInfo _attackDamageProp;
        private static FieldInfo _attackDamageField;
        private static PropertyInfo _attackOriginProp;
        private static FieldInfo _attackOriginField;
        private static PropertyInfo _attackDirectionProp;
        private static FieldInfo _attackDirectionField;
        private static PropertyInfo _attackNormalProp;
        private static FieldInfo _attackNormalField;
        private static PropertyInfo _attackColliderProp;
        private static FieldInfo _attackColliderField;
        private static PropertyInfo _attackTypeProp;
        private static FieldInfo _attackTypeField;

        /// <summary>
        /// Health types, plus the shared current and max health members used to read and write the
        /// game's health value.
        /// </summary>
        private static Type _playerHealthType;
        private static Type _baseHealthType;
        private static PropertyInfo _currHealthProp;
        private static FieldInfo _currHealthField;
        private static PropertyInfo _maxHealthProp;
        private static FieldInfo _maxHealthField;

        /// <summary>
        /// Reflection route to Animator.GetBoneTransform through the avatar's animator.
        /// ResolveAvatarBone tries it before its name search.
        /// </summary>
        private static PropertyInfo _avatarAnimatorProp;
        private static FieldInfo _avatarAnimatorField;
        private static MethodInfo _getBoneTransformMethod;
        private static Type _humanBodyBonesType;

        /// <summary>
        /// Radial menu types and members, plus controller input and haptic members that are looked
        /// up lazily from the first controller object.
        /// </summary>
        private static Type _popUpMenuType;
        private static Type _pageViewType;
        private static Type _pageItemType;
        private static FieldInfo _radialPageViewField;
        private static PropertyInfo _radialPageViewProp;
        private static MethodInfo _primaryBtnDownMethod;
        private static MethodInfo _primaryBtnMethod;
        private static MethodInfo _indexCurlMethod;
        private static PropertyInfo _indexTriggerProp;
        private static MethodInfo _hapticMethod;

        /// <summary>
        /// Managed and converted delegates that open the body panel. They are kept in static fields
        /// so both stay referenced for as long as the game's menu may call them.
        /// </summary>
        private static Action _rootedManagedOpenAction;
        private static Il2CppSystem.Action _rootedIl2CppOpenAction;
        /// <summary>
        /// Last BODY HP page item seen or created. OnPageItemInvokePrefix matches on this identity
        /// before falling back to the item's name.
        /// </summary>
        private static object _bodyHpPageItem;
        /// <summary>
        /// One white sprite shared by every Image the mod creates; setting an Image's colour gives
        /// a solid fill.
        /// </summary>
        private static Sprite _solidWhiteSprite;

        /// <summary>
        /// Font for all created Text, resolved once by ResolveUiFont.
        /// </summary>
        private static Font _uiFont;
        /// <summary>
        /// Wrist canvas root and its panel. Both are nulled on scene load and rebuilt together by
        /// EnsureBodyHudBuilt.
        /// </summary>
        private static GameObject _bodyHudCanvasGo;
        private static GameObject _bodyHudPanelGo;
        private static RectTransform _panelRectTransform;
        /// <summary>
        /// Diamond-shaped dot that follows the fingertip over the panel.
        /// </summary>
        private static RectTransform _fingerCursorRt;
        private static Image _fingerCursorImg;

        // ==================== Lifecycle ====================
        public override void OnInitializeMelon()
        {
            // Instance is set first, so anything called below can log.
            Instance = this;

            // The mosaic lists are allocated once here and only cleared later, so every other
            // method may assume they exist.
            for (int i = 0; i < 7; i++)
                _zoneMosaicBlocks[i] = new List<MosaicBlock>();

            // The open action is converted to the game's delegate type now, before any menu
            // render, so the injected page item always has a callback ready.
            _rootedManagedOpenAction = OpenBodyHpSection;
            _rootedIl2CppOpenAction = DelegateSupport.ConvertDelegate<Il2CppSystem.Action>(_rootedManagedOpenAction);

            // Reflection must run before patching, because ApplyHarmonyPatches only patches types
            // that CacheReflection found.
            CacheReflection();
            ApplyHarmonyPatches();
            // The shared sprite must exist before any panel or overlay is built, since every Image
            // takes it.
            BuildSolidWhiteSprite();
            SetupBoneMenu();

            LoggerInstance.Msg("Limbs+ v2.0.0 initialized!");
        }

        /// <summary>
        /// Wraps Unity's built-in white texture in a sprite covering its whole area, with a centred
        /// pivot.
        /// </summary>
        private static void BuildSolidWhiteSprite()
        {
            Texture2D tex = Texture2D.whiteTexture;
            _solidWhiteSprite = Sprite.Create(tex, new Rect(0f, 0f, tex.width, tex.height), new Vector2(0.5f, 0.5f));
            // DontUnloadUnusedAsset stops Unity from unloading the sprite during asset cleanup, so
            // panels rebuilt after later scene loads can reuse it.
            _solidWhiteSprite.hideFlags = HideFlags.DontUnloadUnusedAsset;
        }

        /// <summary>
        /// Example: multiplier 1.5 gives 150, while multiplier 0.1 is raised to 0.25 and gives 25.
        /// </summary>
        private static float GetMaxStamina()
        {
            return BaseMaxStamina * Mathf.Max(0.25f, StaminaMaxMultiplier);
        }

        /// <summary>
        /// Scans every loaded assembly once and matches types by simple name only. If several types
        /// share a name, the last one scanned wins its slot, while the receiver list keeps each
        /// distinct type.
        /// </summary>
        private void CacheReflection()
        {
            BindingFlags flags = BindingFlags.Public | BindingFlags.NonPublic | BindingFlags.Instance | BindingFlags.IgnoreCase;

            _avatarAnimatorProp = typeof(Il2CppSLZ.VRMK.Avatar).GetProperty("animator", flags);
            _avatarAnimatorField = typeof(Il2CppSLZ.VRMK.Avatar).GetField("animator", flags);

            foreach (var assembly in AppDomain.CurrentDomain.GetAssemblies())
            {
                Type[] types;
                // GetTypes can throw for an assembly whose types cannot all be loaded. Such an
                // assembly is skipped whole.
                try { types = assembly.GetTypes(); } catch { continue; }

                foreach (var type in types)
                {
                    // The Attack type is needed for ReceiveAttack patching and for every damage,
                    // origin, direction and collider read.
                    if (type.Name == "Attack")
                    {
                        _attackType = type;
                        _attackDamageProp = type.GetProperty("damage", flags);
                        _attackDamageField = type.GetField("damage", flags);
                        _attackOriginProp = type.GetProperty("origin", flags);
                        _attackOriginField = type.GetField("origin", flags);
                        _attackDirectionProp = type.GetProperty("direction", flags);
                        _attackDirectionField = type.GetField("direction", flags);
                        _attackNormalProp = type.GetProperty("normal", flags);
                        _attackNormalField = type.GetField("normal", flags);
                        _attackColliderProp = type.GetProperty("collider", flags);
                        _attackColliderField = type.GetField("collider", flags);

                        _attackTypeProp = type.GetProperty("attackType", flags);
                        _attackTypeField = type.GetField("attackType", flags);
                    }
                    else if (type.Name == "Player_Health")
                    {
                        _playerHealthType = type;
                        ResolveHealthMembers(type, flags);
                        if (!_damageReceiverTypes.Contains(type))
                            _damageReceiverTypes.Add(type);
                    }
                    else if (type.Name == "Health" && type.Namespace != null && type.Namespace.Contains("Marrow"))
                    {
                        _baseHealthType = type;
                        ResolveHealthMembers(type, flags);
                        if (!_damageReceiverTypes.Contains(type))
                            _damageReceiverTypes.Add(type);
                    }
                    else if (type.Name == "PlayerDamageReceiver" || type.Name == "AttackReceiver" || type.Name == "SubHealth" || type.Name == "BodyVitals")
                    {
                        ResolveHealthMembers(type, flags);
                        if (!_damageReceiverTypes.Contains(type))
                            _damageReceiverTypes.Add(type);
                    }
                    else if (type.Name == "HumanBodyBones")
                    {
                        _humanBodyBonesType = type;
                    }
                    else if (type.Name == "PopUpMenuView")
                    {
                        _popUpMenuType = type;
                        _radialPageViewField = type.GetField("radialPageView", flags) ?? type.GetField("_radialPageView", flags);
                        _radialPageViewProp = type.GetProperty("radialPageView", flags);
                    }
                    else if (type.Name == "PageView")
                    {
                        _pageViewType = type;
                    }
                    else if (type.Name == "PageItem")
                    {
                        _pageItemType = type;
                    }
                    else if (type.Name == "Animator")
                    {
                        foreach (var method in type.GetMethods(flags))
                        {
                            var ps = method.GetParameters();
                            if (method.Name == "GetBoneTransform" && ps.Length == 1)
                            {
                                _getBoneTransformMethod = method;
                                break;
                            }
                        }
                    }
                }
            }
        }

        /// <summary>
        /// Fills each health member slot only while it is still null. The first scanned type that
        /// declares a matching name therefore supplies the member used for every health component
        /// afterwards. Two spellings are tried per member.
        /// </summary>
        private void ResolveHealthMembers(Type type, BindingFlags instFlags)
        {
            if (_currHealthProp == null) _currHealthProp = type.GetProperty("curr_Health", instFlags) ?? type.GetProperty("currHealth", instFlags);
            if (_currHealthField == null) _currHealthField = type.GetField("curr_Health", instFlags) ?? type.GetField("_curr_Health", instFlags);
            if (_maxHealthProp == null) _maxHealthProp = type.GetProperty("max_Health", instFlags) ?? type.GetProperty("maxHealth", instFlags);
            if (_maxHealthField == null) _maxHealthField = type.GetField("max_Health", instFlags) ?? type.GetField("_max_Health", instFlags);
        }

        /// <summary>
        /// Patches the damage receivers first, then the radial menu's PageView render and PageItem
        /// selection methods. Only patches that succeed are counted.
        /// </summary>
        private void ApplyHarmonyPatches()
        {
            int patchedCount = 0;

            for (int i = 0; i < _damageReceiverTypes.Count; i++)
            {
                patchedCount += PatchHealthOrReceiverType(_damageReceiverTypes[i]);
            }

            // DeclaredOnly keeps inherited methods out, so a base method is patched only through
            // the type that declares it.
            BindingFlags declFlags = BindingFlags.Public | BindingFlags.NonPublic | BindingFlags.Instance | BindingFlags.DeclaredOnly;

            if (_pageViewType != null)
            {
                var pvMethods = _pageViewType.GetMethods(declFlags);
                HarmonyMethod pvPrefix = new HarmonyMethod(typeof(Main), nameof(OnPageViewRenderPrefix));
                for (int i = 0; i < pvMethods.Length; i++)
                {
                    var ps = pvMethods[i].GetParameters();
                    // Only Render overloads with one argument are prefixed, because the prefix
                    // reads the page container from that argument.
                    if (string.Equals(pvMethods[i].Name, "Render", StringComparison.OrdinalIgnoreCase) && ps.Length == 1)
                    {
                        // A failed patch is skipped silently and not counted, so the logged total
                        // shows how many hooks are live.
                        try { HarmonyInstance.Patch(pvMethods[i], prefix: pvPrefix); patchedCount++; } catch { }
                    }
                }
            }

            if (_pageItemType != null)
            {
                var piMethods = _pageItemType.GetMethods(declFlags);
                HarmonyMethod piPrefix = new HarmonyMethod(typeof(Main), nameof(OnPageItemInvokePrefix));
                for (int i = 0; i < piMethods.Length; i++)
                {
                    var mInfo = piMethods[i];
                    var ps = mInfo.GetParameters();
                    string name = mInfo.Name;
                    // Every parameterless selection-style method on PageItem gets the prefix, so
                    // BODY HP is intercepted whichever of them the menu calls.
                    if (ps.Length == 0 && (string.Equals(name, "Invoke", StringComparison.OrdinalIgnoreCase) ||
                                          string.Equals(name, "Click", StringComparison.OrdinalIgnoreCase) ||
                                          string.Equals(name, "Select", StringComparison.OrdinalIgnoreCase) ||
                                          string.Equals(name, "OnSelect", StringComparison.OrdinalIgnoreCase) ||
                                          string.Equals(name, "Submit", StringComparison.OrdinalIgnoreCase)))
                    {
                        try { HarmonyInstance.Patch(mInfo, prefix: piPrefix); patchedCount++; } catch { }
                    }
                }
            }

            LoggerInstance.Msg($"[Limbs+] Patched {patchedCount} methods across {_damageReceiverTypes.Count} combat types.");
        }

        /// <summary>
        /// Matches methods by name, ignoring case, and by parameter shape, then attaches the prefix
        /// or postfix for that role. Returns how many patches succeeded.
        /// </summary>
        private int PatchHealthOrReceiverType(Type targetType)
        {
            if (targetType == null) return 0;
            BindingFlags declInstanceFlags = BindingFlags.Public | BindingFlags.NonPublic | BindingFlags.Instance | BindingFlags.DeclaredOnly;

            // One HarmonyMethod per role. Harmony accepts the same patch method on several
            // targets.
            HarmonyMethod recvPrefix = new HarmonyMethod(typeof(Main), nameof(OnPlayerReceiveAttackPrefix));
            HarmonyMethod takeDmgPrefix = new HarmonyMethod(typeof(Main), nameof(OnPlayerTakeDamagePrefix));
            HarmonyMethod deathPrefix = new HarmonyMethod(typeof(Main), nameof(OnPlayerDeathPrefix));
            HarmonyMethod respawnPost = new HarmonyMethod(typeof(Main), nameof(OnPlayerRespawnPostfix));

            int count = 0;
            MethodInfo[] methods = targetType.GetMethods(declInstanceFlags);
            for (int m = 0; m < methods.Length; m++)
            {
                var method = methods[m];
                var ps = method.GetParameters();

                // A ReceiveAttack qualifies only with exactly one parameter of the Attack type,
                // passed by value or by ref.
                bool isReceiveAttack = ps.Length == 1 && _attackType != null && (ps[0].ParameterType == _attackType || (ps[0].ParameterType.IsByRef && ps[0].ParameterType.GetElementType() == _attackType));
                if (string.Equals(method.Name, "ReceiveAttack", StringComparison.OrdinalIgnoreCase) && isReceiveAttack)
                {
                    try { HarmonyInstance.Patch(method, prefix: recvPrefix); count++; } catch { }
                }
                else if (string.Equals(method.Name, "TakeDamage", StringComparison.OrdinalIgnoreCase) && ps.Length >= 1 && ps[0].ParameterType == typeof(float))
                {
                    // TakeDamage qualifies when its first parameter is a float, which the prefix
                    // reads and zeroes as the damage amount.
                    try { HarmonyInstance.Patch(method, prefix: takeDmgPrefix); count++; } catch { }
                }
                else if (string.Equals(method.Name, "Death", StringComparison.OrdinalIgnoreCase) && ps.Length == 0)
                {
                    // A parameterless Death gets a prefix, so the game cannot end the local
                    // player's life unless the mod allows it.
                    try { HarmonyInstance.Patch(method, prefix: deathPrefix); count++; } catch { }
                }
                else if (ps.Length == 0 && (string.Equals(method.Name, "Respawn", StringComparison.OrdinalIgnoreCase) || 
                                           string.Equals(method.Name, "Revive", StringComparison.OrdinalIgnoreCase) ||
                                           string.Equals(method.Name, "SetFullHealth", StringComparison.OrdinalIgnoreCase) ||
                                           string.Equals(method.Name, "FullHeal", StringComparison.OrdinalIgnoreCase) ||
                                           string.Equals(method.Name, "ResetHealth", StringComparison.OrdinalIgnoreCase)))
                {
                    // Restore-style methods get a postfix, so the limb reset runs after the game
                    // has finished restoring its own state.
                    try { HarmonyInstance.Patch(method, postfix: respawnPost); count++; } catch { }
                }
            }
            return count;
        }

        /// <summary>
        /// Builds the BoneMenu page. Each callback writes a static setting or calls the same item
        /// and damage methods that the wrist buttons and real hits use.
        /// </summary>
        private void SetupBoneMenu()
        {
            var page = Page.Root.CreatePage("Limbs+", new Color(0.95f, 0.7f, 0.2f));

            // Turning the mod off resets all limbs and closes the panel, then runs the speed, hand
            // spring and screen-effect passes once on the reset limbs, which restores the speeds
            // and springs and hides the effects. While it is off, OnUpdate returns at once and
            // every prefix lets the original method run.
            page.CreateBool("Enabled", Color.green, IsEnabled, (val) => {
                IsEnabled = val;
                if (!val) { ResetAllLimbs(); SetBodyHudOpen(false); }
                if (!val && _localRig != null) { UpdateStaminaAndMovement(_localRig); ApplyArmWeaknessAndTremor(); UpdateScreenEffects(); }
            });

            page.CreateFunction("Toggle Wrist Body HUD", new Color(0.95f, 0.75f, 0.2f), () => {
                // Opening goes through OpenBodyHpSection and its 0.35 s debounce, while closing is
                // immediate.
                if (_isBodySectionOpen) SetBodyHudOpen(false); else OpenBodyHpSection();
            });

            page.CreateBool("Regen Uninjured Limbs", new Color(0.35f, 0.95f, 0.45f), EnableLimbRegen, (val) => {
                EnableLimbRegen = val;
            });

            // The arguments after the colour are the start value, a step of 0.25, and a range of
            // 0.25 to 5.
            page.CreateFloat("Limb Regen Speed Mult", new Color(0.45f, 0.95f, 0.55f), LimbRegenSpeedMultiplier, 0.25f, 0.25f, 5f, (val) => {
                LimbRegenSpeedMultiplier = val;
            });

            page.CreateBool("Infinite Stamina", new Color(0.25f, 0.72f, 0.96f), InfiniteStamina, (val) => {
                InfiniteStamina = val;
                // Switching infinite stamina on refills the bar at once.
                if (val) _currentStamina = GetMaxStamina();
            });

            // Step 0.5, range 1 to 5. The callback keeps the same fill fraction across the change:
            // 60 of 100 at 1x becomes 120 of 200 at 2x.
            page.CreateFloat("Stamina Max Multiplier", new Color(0.35f, 0.82f, 1.0f), StaminaMaxMultiplier, 0.5f, 1f, 5f, (val) => {
                float oldMax = GetMaxStamina();
                // Guards against dividing by a near-zero old maximum; in that case the bar is
                // treated as full.
                float ratio = oldMax > 0.01f ? Mathf.Clamp01(_currentStamina / oldMax) : 1f;
                StaminaMaxMultiplier = val;
                _currentStamina = GetMaxStamina() * ratio;
            });

            // Menu items go through the same cooldown and hands-busy checks as the wrist buttons.
            page.CreateFunction("Use Stamina Booster (SJ6)", new Color(0.2f, 0.65f, 0.95f), () => {
                UseStaminaBooster();
            });

            page.CreateFunction("Use Bandage (Light Bleed)", new Color(0.9f, 0.9f, 0.9f), () => {
                HealFirstLightBleed();
            });

            page.CreateFunction("Use Tourniquet (Arterial)", new Color(0.95f, 0.35f, 0.35f), () => {
                HealFirstArterialBleed();
            });

            page.CreateFunction("Use Splint (Fix Fractures)", new Color(0.4f, 0.95f, 0.6f), () => {
                HealAllFractures();
            });

            page.CreateFunction("Use Painkiller (120s)", new Color(0.4f, 0.85f, 1f), () => {
                UsePainkiller();
            });

            page.CreateFunction("Full Heal & Surgery", Color.green, () => {
                ResetAllLimbs();
                LoggerInstance.Msg("[Limbs+] Full heal and surgery applied.");
            });

            // Test hits are direct and ballistic, so they run every bleed, fracture and contusion
            // roll. 32 on the thorax can start a bleed but cannot black the zone from full.
            page.CreateFunction("Test: Shoot Thorax (-32)", new Color(1f, 0.4f, 0.25f), () => {
                ApplyLimbDamage(BodyZone.Thorax, 32f, false, true);
            });

            page.CreateFunction("Test: Shoot Left Arm (-30)", new Color(1f, 0.55f, 0.2f), () => {
                ApplyLimbDamage(BodyZone.LeftArm, 30f, false, true);
            });

            // 35 on a leg can roll a fracture at the ballistic chance of 0.45 for 25 damage or
            // more.
            page.CreateFunction("Test: Shoot Left Leg (-35)", new Color(1f, 0.55f, 0.2f), () => {
                ApplyLimbDamage(BodyZone.LeftLeg, 35f, false, true);
            });

            // Applies a 12 s contusion directly, without any damage.
            page.CreateFunction("Test: Contusion (Head Hit)", new Color(1f, 0.85f, 0.2f), () => {
                ApplyContusion(12f);
            });
        }

        /// <summary>
        /// A scene load destroys the old rig and every object the mod created. All cached
        /// references are therefore dropped, and the panel and overlay are rebuilt lazily on next
        /// use.
        /// </summary>
        public override void OnSceneWasLoaded(int buildIndex, string sceneName)
        {
            _localRig = null;
            _lastLocalAvatar = null;
            _cachedRightIndexDistal = null;
            _cachedLeftIndexDistal = null;
            _defaultJointSprings.Clear();
            _defaultSpeedValues.Clear();
            _wasSpeedModified = false;
            _maxFallSpeed = 0f;
            // Three seconds of grace let the new scene's spawn settle before hits count.
            _spawnGraceUntilTime = Time.unscaledTime + 3f;

            _bodyHudCanvasGo = null;
            _bodyHudPanelGo = null;
            _panelRectTransform = null;
            _fingerCursorRt = null;
            _fingerCursorImg = null;
            _pokeButtons.Clear();

            // The block lists are cleared because their Images went away with the scene.
            for (int i = 0; i < 7; i++) _zoneMosaicBlocks[i].Clear();

            _bodyHpPageItem = null;
            _isBodySectionOpen = false;
            _hasWristPoseInitialized = false;
            _wasRadialActiveLastFrame = false;
            _isBodySectorTargeted = false;
            _lastBodyTargetedTime = -10f;
            _screenFxRoot = null;

            // Limbs are reset last. The panel refresh inside the reset is skipped, because the
            // panel reference was just cleared.
            ResetAllLimbs();
        }

        /// <summary>
        /// Runs the per-frame pipeline in a fixed order. It detects rig or avatar changes, then
        /// syncs with the game's health so missed damage reaches the zones first, then handles
        /// stamina and movement, bleeds and falls, regen, hand springs and screen effects. The
        /// radial menu and wrist panel come last, so they show this frame's values.
        /// </summary>
        public override void OnUpdate()
        {
            if (!IsEnabled) return;

            // Nothing runs until the player rig exists.
            RigManager rig = Player.RigManager;
            if (rig == null) return;

            // A different rig is a new body, so limbs reset and a 2.5 s grace starts.
            if (rig != _localRig)
            {
                _localRig = rig;
                _lastLocalAvatar = null;
                _cachedRightIndexDistal = null;
                _cachedLeftIndexDistal = null;
                _defaultJointSprings.Clear();
                _defaultSpeedValues.Clear();
                _wasSpeedModified = false;
                _spawnGraceUntilTime = Time.unscaledTime + 2.5f;
                ResetAllLimbs();
            }

            // An avatar swap keeps every injury but drops the caches tied to the old avatar's
            // bones and speed components.
            if (rig.avatar != _lastLocalAvatar)
            {
                _lastLocalAvatar = rig.avatar;
                _cachedRightIndexDistal = null;
                _cachedLeftIndexDistal = null;
                _defaultSpeedValues.Clear();
                _wasSpeedModified = false;
                _spawnGraceUntilTime = Time.unscaledTime + 1.5f;
            }

            SyncAndCaptureVanillaHealth(rig);
            UpdateStaminaAndMovement(rig);
            ProcessBleedsAndFallImpact();
            ProcessUninjuredLimbRegen();
            ApplyArmWeaknessAndTremor();
            UpdateScreenEffects();
            UpdateRadialAndWristHud(rig);
        }

        // ==================== Limb Logic & State Engine ====================
        private static void ResetAllLimbs()
        {
            for (int i = 0; i < 7; i++)
            {
                CurrentZoneHp[i] = MaxZoneHp[i];
                LightBleeds[i] = false;
                ArterialBleeds[i] = false;
                Fractures[i] = false;
            }

            // Stamina is refilled to the current maximum, so a multiplier raised by the booster
            // stays in effect.
            _currentStamina = GetMaxStamina();
            _staminaExhaustedUntil = -10f;
            _painkillerUntilTime = -10f;
            _contusionUntilTime = -10f;
            _injuryBlurPulseUntil = -10f;
            _bandageCooldownUntil = -10f;
            _tourniquetCooldownUntil = -10f;
            _splintCooldownUntil = -10f;
            _painkillerCooldownUntil = -10f;
            _boosterCooldownUntil = -10f;
            _globalMedBusyUntil = -10f;

            _isDeadHandled = false;
            _deathHandledTime = -10f;
            _allowVanillaDeath = false;
            // -1 clears the sync baseline, so the next sync cannot read the reset as a heal or a
            // drop.
            _lastSyncedVanillaHp = -1f;

            _lastDetectedHitZone = BodyZone.Thorax;
            _lastDetectedHitTime = -10f;
            _lastDirectAttackHandledTime = -10f;

            // The panel is refreshed at once only when it is built and open. Otherwise it updates
            // the next time it opens.
            if (_bodyHudPanelGo != null && _isBodySectionOpen)
            {
                RefreshBodyPanelData();
            }
        }

        /// <summary>
        /// A zone is injured while it bleeds or is fractured, and the head also counts as injured
        /// during a contusion. Out-of-range indexes count as uninjured.
        /// </summary>
        private static bool IsLimbInjured(int idx)
        {
            if (idx < 0 || idx >= 7) return false;
            if (LightBleeds[idx] || ArterialBleeds[idx] || Fractures[idx]) return true;
            if (idx == (int)BodyZone.Head && HasActiveContusion()) return true; // Head contusion prevents head from regenerating
            return false;
        }

        /// <summary>
        /// Heals each zone that is not full, not blacked and not injured, by the regen rate times
        /// frame time, capped at its max. At multiplier 2 the rate is 1.3 HP/s, so an arm at 40 of
        /// 60 is full in about 15.4 s. Blacked zones never return through regen; only a full reset
        /// restores them.
        /// </summary>
        private static void ProcessUninjuredLimbRegen()
        {
            if (!EnableLimbRegen || _isDeadHandled) return;

            float regenRate = BaseLimbRegenPerSec * Mathf.Max(0.1f, LimbRegenSpeedMultiplier);
            if (regenRate <= 0.001f) return;

            // Uses scaled frame time, so nothing regenerates while game time is stopped.
            float dt = Time.deltaTime;
            if (dt <= 0) return;

            for (int i = 0; i < 7; i++)
            {
                if (CurrentZoneHp[i] > 0.01f && CurrentZoneHp[i] < MaxZoneHp[i] && !IsLimbInjured(i))
                {
                    CurrentZoneHp[i] = Mathf.Min(MaxZoneHp[i], CurrentZoneHp[i] + (regenRate * dt));
                }
            }
        }

        /// <summary>
        /// Any new bleed, fracture or first contusion calls this. UpdateScreenEffects turns the 0.6
        /// s window into a brief red flash.
        /// </summary>
        private static void TriggerNewInjuryBlurPulse()
        {
            _injuryBlurPulseUntil = Time.unscaledTime + 0.6f;
        }

        /// <summary>
        /// Starts or extends a contusion lasting at least 4 s. The end time only moves later, but
        /// the stored duration always takes the new value. Example: with 10 s left, a new 5 s
        /// contusion keeps the end time, while the fade is then measured against 5 s and stays
        /// clamped at full.
        /// </summary>
        private static void ApplyContusion(float duration)
        {
            bool wasContused = HasActiveContusion();
            _contusionDuration = Mathf.Max(4f, duration);
            _contusionUntilTime = Mathf.Max(_contusionUntilTime, Time.unscaledTime + _contusionDuration);
            // The flash and log fire only when starting from no contusion, not on each extension.
            if (!wasContused)
            {
                TriggerNewInjuryBlurPulse();
                Instance?.LoggerInstance.Msg($"[Limbs+] CONTUSION inflicted ({_contusionDuration:F0}s)!");
            }
        }

        // ==================== Injury & Bleed Logic ====================
        private static float GetRemainingCooldown(float untilTime)
        {
            return Mathf.Max(0f, untilTime - Time.unscaledTime);
        }

        /// <summary>
        /// Checks the shared hands-busy lock before the item's own cooldown and logs the wait for
        /// whichever one blocks. It sets no timers; each caller sets both only after a successful
        /// use.
        /// </summary>
        private static bool CheckMedReady(string medName, float specificCooldownUntil)
        {
            float now = Time.unscaledTime;
            if (now < _globalMedBusyUntil)
            {
                float wait = _globalMedBusyUntil - now;
                Instance?.LoggerInstance.Msg($"[Limbs+] Hands busy applying meds ({wait:F1}s)...");
                return false;
            }
            if (now < specificCooldownUntil)
            {
                float wait = specificCooldownUntil - now;
                Instance?.LoggerInstance.Msg($"[Limbs+] {medName} on cooldown ({wait:F1}s remaining).");
                return false;
            }
            return true;
        }

        /// <summary>
        /// Sets the stamina multiplier to 2.0 and refills stamina to the new maximum of 200. Unlike
        /// the bandage or splint, it always uses up its cooldown, even at full stamina.
        /// </summary>
        private static void UseStaminaBooster()
        {
            if (!CheckMedReady("Stamina Booster", _boosterCooldownUntil)) return;

            float now = Time.unscaledTime;
            _boosterCooldownUntil = now + BoosterCooldownDuration;
            _globalMedBusyUntil = now + GlobalMedUseLockDuration;

            StaminaMaxMultiplier = 2.0f;
            _currentStamina = GetMaxStamina();
            Instance?.LoggerInstance.Msg($"[Limbs+] Stamina Booster applied! Max Energy: {GetMaxStamina():F0} (CD: {BoosterCooldownDuration:F0}s)");
        }

        /// <summary>
        /// Clears the light bleed on the first zone in index order that has one. The cooldown and
        /// lock start only if a bleed was found, so using it with none costs nothing.
        /// </summary>
        private static void HealFirstLightBleed()
        {
            if (!CheckMedReady("Bandage", _bandageCooldownUntil)) return;

            for (int i = 0; i < 7; i++)
            {
                if (LightBleeds[i])
                {
                    float now = Time.unscaledTime;
                    LightBleeds[i] = false;
                    _bandageCooldownUntil = now + BandageCooldownDuration;
                    _globalMedBusyUntil = now + GlobalMedUseLockDuration;
                    Instance?.LoggerInstance.Msg($"[Limbs+] Bandaged Light Bleed on {ZoneLabels[i]} (CD: {BandageCooldownDuration:F0}s).");
                    return;
                }
            }
        }

        /// <summary>
        /// Same pattern as the bandage, for arterial bleeds: one zone per use, the first in index
        /// order, with the cooldown started only on success.
        /// </summary>
        private static void HealFirstArterialBleed()
        {
            if (!CheckMedReady("Tourniquet", _tourniquetCooldownUntil)) return;

            for (int i = 0; i < 7; i++)
            {
                if (ArterialBleeds[i])
                {
                    float now = Time.unscaledTime;
                    ArterialBleeds[i] = false;
                    _tourniquetCooldownUntil = now + TourniquetCooldownDuration;
                    _globalMedBusyUntil = now + GlobalMedUseLockDuration;
                    Instance?.LoggerInstance.Msg($"[Limbs+] Stopped Arterial Bleed on {ZoneLabels[i]} (CD: {TourniquetCooldownDuration:F0}s).");
                    return;
                }
            }
        }

        /// <summary>
        /// Clears every fracture in one use, then starts a single cooldown if at least one was
        /// cleared.
        /// </summary>
        private static void HealAllFractures()
        {
            if (!CheckMedReady("Splint", _splintCooldownUntil)) return;

            bool healed = false;
            for (int i = 0; i < 7; i++)
            {
                if (Fractures[i])
                {
                    Fractures[i] = false;
                    healed = true;
                }
            }
            if (healed)
            {
                float now = Time.unscaledTime;
                _splintCooldownUntil = now + SplintCooldownDuration;
                _globalMedBusyUntil = now + GlobalMedUseLockDuration;
                Instance?.LoggerInstance.Msg($"[Limbs+] Splinted fractures (CD: {SplintCooldownDuration:F0}s).");
            }
        }

        /// <summary>
        /// Starts a 120 s painkiller and a 15 s cooldown, so it can be renewed long before it ends.
        /// While it is active it masks the leg and arm penalties and the contusion slowdown, but
        /// not the contusion's screen tint.
        /// </summary>
        private static void UsePainkiller()
        {
            if (!CheckMedReady("Painkiller", _painkillerCooldownUntil)) return;

            float now = Time.unscaledTime;
            _painkillerUntilTime = now + 120f;
            _painkillerCooldownUntil = now + PainkillerCooldownDuration;
            _globalMedBusyUntil = now + GlobalMedUseLockDuration;
            Instance?.LoggerInstance.Msg($"[Limbs+] Painkiller active for 120s (CD: {PainkillerCooldownDuration:F0}s).");
        }

        /// <summary>
        /// The counts feed the button labels, for example BANDAGE (2).
        /// </summary>
        private static int CountLightBleeds()
        {
            int c = 0;
            for (int i = 0; i < 7; i++) if (LightBleeds[i]) c++;
            return c;
        }

        private static int CountArterialBleeds()
        {
            int c = 0;
            for (int i = 0; i < 7; i++) if (ArterialBleeds[i]) c++;
            return c;
        }

        private static int CountFractures()
        {
            int c = 0;
            for (int i = 0; i < 7; i++) if (Fractures[i]) c++;
            return c;
        }

        /// <summary>
        /// Both effects end when unscaled time passes the stored end time. Nothing clears them
        /// early except ResetAllLimbs.
        /// </summary>
        private static bool HasActivePainkiller()
        {
            return Time.unscaledTime < _painkillerUntilTime;
        }

        private static bool HasActiveContusion()
        {
            return Time.unscaledTime < _contusionUntilTime;
        }

        /// <summary>
        /// Sum of current zone HP, 440 when fully healed. A total at or below 0.5 ends the player's
        /// life in ApplyLimbDamage.
        /// </summary>
        private static float GetTotalCurrentHp()
        {
            float total = 0f;
            for (int i = 0; i < 7; i++) total += CurrentZoneHp[i];
            return total;
        }

        private static float GetTotalMaxHp()
        {
            float total = 0f;
            for (int i = 0; i < 7; i++) total += MaxZoneHp[i];
            return total;
        }

        /// <summary>
        /// Measures the physics rig's speed and updates stamina. It then scales movement speeds on
        /// the controller rig, and for broken legs applies the limp and the jump limit.
        /// </summary>
        private static void UpdateStaminaAndMovement(RigManager rig)
        {
            float maxStam = GetMaxStamina();
            // Clamps stamina down right away when the maximum shrinks, for example after the
            // multiplier is lowered.
            if (_currentStamina > maxStam) _currentStamina = maxStam;

            PhysicsRig physRig = Player.GetPhysicsRig();
            // Speed comes from the first Rigidbody found under the physics rig, and horizontal
            // speed ignores y.
            Rigidbody rb = physRig != null ? physRig.GetComponentInChildren<Rigidbody>() : null;
            float horizSpeed = 0f;
            float vertSpeed = 0f;
            if (rb != null)
            {
                Vector3 vel = rb.velocity;
                vertSpeed = vel.y;
                vel.y = 0f;
                horizSpeed = vel.magnitude;
            }
            _currentHorizSpeed = horizSpeed;

            if (InfiniteStamina)
            {
                _currentStamina = maxStam;
            }
            else
            {
                float dt = Time.deltaTime;

                // Horizontal speed above 2.35 m/s counts as sprinting, and upward speed above 2.2
                // m/s as jumping.
                bool isSprinting = horizSpeed > 2.35f;
                bool isJumping = vertSpeed > 2.2f;

                if (isSprinting || isJumping)
                {
                    // Sprinting costs 11.5 per second and takes precedence; jumping alone costs
                    // 16. A blacked stomach multiplies the cost by 1.45 and any fractured leg by
                    // 1.3, so sprinting with both drains about 21.7 per second and empties 100
                    // stamina in about 4.6 s.
                    float drain = isSprinting ? 11.5f : 16.0f;
                    if (CurrentZoneHp[(int)BodyZone.Stomach] <= 0.01f) drain *= 1.45f;
                    if (Fractures[(int)BodyZone.LeftLeg] || Fractures[(int)BodyZone.RightLeg]) drain *= 1.3f;

                    _currentStamina = Mathf.Max(0f, _currentStamina - drain * dt);

                    if (_currentStamina <= 0.1f)
                    {
                        // This is set again on every drained frame that ends empty, so the
                        // exhaustion lock lasts 2.5 s after the last such frame.
                        _staminaExhaustedUntil = Time.unscaledTime + 2.5f;
                    }
                }
                else
                {
                    // Refills at 14 per second when nearly still, below 0.25 m/s, and at 7.5 while
                    // moving slowly. A blacked thorax multiplies the rate by BaseLimbRegenPerSec,
                    // 0.65, which gives 9.1 per second when standing.
                    float regen = (horizSpeed < 0.25f) ? 14.0f : 7.5f;
                    if (CurrentZoneHp[(int)BodyZone.Thorax] <= 0.01f) regen *= BaseLimbRegenPerSec;
                    _currentStamina = Mathf.Min(maxStam, _currentStamina + regen * dt);
                }
            }

            // An active painkiller hides broken legs and the contusion from the speed penalty.
            // Exhaustion still applies.
            bool hasPk = HasActivePainkiller();
            bool isContused = !hasPk && HasActiveContusion();
            // A leg counts as broken when it is blacked or fractured.
            bool leftLegBroken = !hasPk && (CurrentZoneHp[(int)BodyZone.LeftLeg] <= 0f || Fractures[(int)BodyZone.LeftLeg]);
            bool rightLegBroken = !hasPk && (CurrentZoneHp[(int)BodyZone.RightLeg] <= 0f || Fractures[(int)BodyZone.RightLeg]);
            int brokenLegCount = (leftLegBroken ? 1 : 0) + (rightLegBroken ? 1 : 0);
            bool exhausted = !InfiniteStamina && (_currentStamina <= 0.5f || Time.unscaledTime < _staminaExhaustedUntil);

            // Runs while any penalty applies, plus once more after they all clear. At that point
            // _wasSpeedModified is still true, and the pass with multiplier 1 writes the saved
            // defaults back.
            if (brokenLegCount > 0 || isContused || exhausted || _wasSpeedModified)
            {
                float speedMult = 1.0f;
                // One bad leg gives 0.58 and two give 0.35; contusion and exhaustion multiply
                // further. Example: one bad leg while exhausted gives 0.58 × 0.62 ≈ 0.36 of normal
                // speed.
                if (brokenLegCount == 1) speedMult = 0.58f;
                else if (brokenLegCount == 2) speedMult = 0.35f;

                if (isContused) speedMult *= 0.88f;
                if (exhausted) speedMult *= 0.62f;

                // On each frame this block runs, it scans every component under the rig, inactive
                // ones included, and keeps only those whose game-side type name contains
                // ControllerRig or RemapRig.
                Component[] allComps = rig.GetComponentsInChildren<Component>(true);
                for (int i = 0; i < allComps.Length; i++)
                {
                    Component comp = allComps[i];
                    if (comp == null) continue;

                    string tName = comp.GetIl2CppType().Name;
                    if (tName.IndexOf("ControllerRig", StringComparison.OrdinalIgnoreCase) < 0 &&
                        tName.IndexOf("RemapRig", StringComparison.OrdinalIgnoreCase) < 0)
                        continue;

                    // Members are read through the managed wrapper type from GetType(); the
                    // game-side type above is used only for its name.
                    Type cType = comp.GetType();
                    BindingFlags mFlags = BindingFlags.Instance | BindingFlags.Public | BindingFlags.NonPublic;

                    for (int m = 0; m < SpeedMemberNames.Length; m++)
                    {
                        PropertyInfo p = cType.GetProperty(SpeedMemberNames[m], mFlags);
                        if (p != null && p.CanRead && p.CanWrite && p.PropertyType == typeof(float))
                        {
                            try
                            {
                                // The key mixes the instance id with the member name's hash, so
                                // each speed member of each component has its own baseline.
                                int cId = comp.GetInstanceID() ^ SpeedMemberNames[m].GetHashCode();
                                float curVal = (float)p.GetValue(comp);

                                // The baseline is captured the first time a key is seen with a
                                // value above 0.1, before anything is written. Later frames
                                // therefore always scale the original and never compound.
                                if (!_defaultSpeedValues.ContainsKey(cId) && curVal > 0.1f)
                                {
                                    _defaultSpeedValues[cId] = curVal;
                                }

                                if (_defaultSpeedValues.TryGetValue(cId, out float baseVal))
                                {
                                    // Writes baseline × multiplier every frame. Members never seen
                                    // with a value above 0.1 are left untouched.
                                    p.SetValue(comp, baseVal * speedMult);
                                }
                            }
                            catch { }
                        }
                    }
                }

                // The restoring pass has just written the baselines back at 1.0, so the baselines
                // and the flag are dropped. Fresh baselines are captured when a penalty next
                // starts.
                if (brokenLegCount == 0 && !isContused && !exhausted)
                {
                    _defaultSpeedValues.Clear();
                    _wasSpeedModified = false;
                }
                else
                {
                    _wasSpeedModified = true;
                }
            }

            // Broken-leg effects act on the Rigidbody directly and apply whether or not stamina is
            // infinite.
            if (brokenLegCount > 0 && rb != null)
            {
                // Upward speed above 1.8 m/s is cut to 0.4, so jumps barely leave the ground.
                if (rb.velocity.y > 1.8f)
                {
                    rb.velocity = new Vector3(rb.velocity.x, 0.4f, rb.velocity.z);
                }

                if (horizSpeed > 0.6f)
                {
                    // The phase advances 7.5 rad/s, one cycle about every 0.84 s. The sine exceeds
                    // 0.85 for about 18% of each cycle, roughly 0.15 s. During that time every
                    // frame scales horizontal velocity by 0.92 and lowers vertical speed by 0.18,
                    // which produces the limp.
                    _limpPhase += Time.deltaTime * 7.5f;
                    if (Mathf.Sin(_limpPhase) > 0.85f)
                    {
                        rb.velocity = new Vector3(rb.velocity.x * 0.92f, rb.velocity.y - 0.18f, rb.velocity.z * 0.92f);
                    }

                    if (horizSpeed > 2.3f)
                    {
                        // The tick interval reuses BaseLimbRegenPerSec, so it is 0.65 s.
                        if (Time.unscaledTime >= _nextSprintTickTime)
                        {
                            _nextSprintTickTime = Time.unscaledTime + BaseLimbRegenPerSec;
                            // Damage goes to the left leg when it is broken, else to the right, at
                            // 2.2 per broken leg: 4.4 per tick with both. It is a DOT tick, so no
                            // injury rolls run and the vital-zone check does not apply.
                            BodyZone targetZone = leftLegBroken ? BodyZone.LeftLeg : BodyZone.RightLeg;
                            ApplyLimbDamage(targetZone, 2.2f * brokenLegCount, true, false);
                        }
                    }
                }
            }
        }

        // ==================== Injury Damage & Position Tracking ====================
        private static Transform ResolveAvatarBone(Il2CppSLZ.VRMK.Avatar avatar, int humanBoneId, string[] fallbackKeywords)
        {
            if (avatar == null) return null;

            if (_getBoneTransformMethod != null && _humanBodyBonesType != null)
            {
                try
                {
                    object animator = _avatarAnimatorProp != null ? _avatarAnimatorProp.GetValue(avatar) : _avatarAnimatorField?.GetValue(avatar);
                    if (animator != null)
                    {
                        // Enum.ToObject builds the enum value from the integer id, so the
                        // reflected method gets its exact parameter type.
                        object boneId = Enum.ToObject(_humanBodyBonesType, humanBoneId);
                        Transform t = _getBoneTransformMethod.Invoke(animator, new object[] { boneId }) as Transform;
                        if (t != null) return t;
                    }
                }
                catch { }
            }

            Transform[] allT = avatar.GetComponentsInChildren<Transform>(true);
            for (int i = 0; i < allT.Length; i++)
            {
                Transform t = allT[i];
                if (t == null) continue;
                // Every keyword must appear in the name: the keywords left, index and distal match
                // a transform named LeftIndexDistal.
                string n = t.name.ToLowerInvariant();
                bool match = true;
                for (int k = 0; k < fallbackKeywords.Length; k++)
                {
                    if (!n.Contains(fallbackKeywords[k])) { match = false; break; }
                }
                if (match) return t;
            }
            return null;
        }

        /// <summary>
        /// Returns a point 1.6 cm beyond the index finger's distal bone, falling back to the
        /// intermediate bone, and then to 8.5 cm ahead of the rig's hand transform. Vector3.zero
        /// means no point was found, and callers treat it that way.
        /// </summary>
        private static Vector3 GetIndexFingertipPosition(RigManager rig, bool rightHand)
        {
            if (rig != null && rig.avatar != null)
            {
                if (rightHand)
                {
                    // Bones are resolved once per avatar and cached, because the fallback name
                    // search walks the whole avatar.
                    if (_cachedRightIndexDistal == null)
                        _cachedRightIndexDistal = ResolveAvatarBone(rig.avatar, 44, new[] { "right", "index", "distal" }) ??
                                                  ResolveAvatarBone(rig.avatar, 43, new[] { "right", "index", "inter" });
                    if (_cachedRightIndexDistal != null)
                        return _cachedRightIndexDistal.position + (_cachedRightIndexDistal.forward * 0.016f);
                }
                else
                {
                    if (_cachedLeftIndexDistal == null)
                        _cachedLeftIndexDistal = ResolveAvatarBone(rig.avatar, 29, new[] { "left", "index", "distal" }) ??
                                                 ResolveAvatarBone(rig.avatar, 28, new[] { "left", "index", "inter" });
                    if (_cachedLeftIndexDistal != null)
                        return _cachedLeftIndexDistal.position + (_cachedLeftIndexDistal.forward * 0.016f);
                }
            }

            Hand hand = rightHand ? Player.RightHand : Player.LeftHand;
            if (hand != null)
            {
                return hand.transform.position + (hand.transform.forward * 0.085f);
            }
            return Vector3.zero;
        }

        /// <summary>
        /// Classifies an attack by the text of its attackType value. Blunt words are tested before
        /// piercing words. A value that is null, unreadable or matches neither list counts as
        /// ballistic.
        /// </summary>
        private static bool IsBallisticAttack(object attackObj)
        {
            if (attackObj == null) return true;
            try
            {
                object typeValue = _attackTypeProp != null ? _attackTypeProp.GetValue(attackObj) : _attackTypeField?.GetValue(attackObj);
                if (typeValue != null)
                {
                    string typeStr = typeValue.ToString().ToLowerInvariant();
                    if (typeStr.Contains("blunt") || typeStr.Contains("melee") || typeStr.Contains("impact") || typeStr.Contains("crush")) return false;
                    if (typeStr.Contains("pierc") || typeStr.Contains("bullet") || typeStr.Contains("shot") || typeStr.Contains("fire")) return true;
                }
            }
            catch { }
            // Example: a value whose text is Piercing returns true from the second test, while one
            // such as Electric matches neither list and reaches this line.
            return true;
        }

        /// <summary>
        /// Maps a bone, collider or enum name to a zone by keywords in a fixed priority: head; then
        /// arms and legs, only when a side is found; then stomach; then thorax. Returns false, with
        /// Thorax in zone, when nothing matches.
        /// </summary>
        private static bool TryParseZoneFromString(string raw, out BodyZone zone)
        {
            zone = BodyZone.Thorax;
            if (string.IsNullOrEmpty(raw)) return false;

            string lower = raw.ToLowerInvariant();
            // Side markers are left or right anywhere, or lf and rt in parentheses, after an
            // underscore or dot, or at the end of the name. When both sides match, the left branch
            // is taken first.
            bool isLeft = lower.Contains("left") || lower.Contains("(lf)") || lower.Contains("_lf") || lower.Contains(".lf") || lower.EndsWith("lf");
            bool isRight = lower.Contains("right") || lower.Contains("(rt)") || lower.Contains("_rt") || lower.Contains(".rt") || lower.EndsWith("rt");

            // Head words win over everything else, so neck maps to the head.
            if (lower.Contains("head") || lower.Contains("neck") || lower.Contains("skull") || lower.Contains("jaw") || lower.Contains("face"))
            {
                zone = BodyZone.Head;
                return true;
            }

            if (lower.Contains("hand") || lower.Contains("wrist") || lower.Contains("forearm") || lower.Contains("elbow") ||
                lower.Contains("upperarm") || lower.Contains("shoulder") || lower.Contains("arm") || lower.Contains("finger") ||
                lower.Contains("thumb") || lower.Contains("index"))
            {
                // An arm name without a side falls through to the later checks. Example: Hand (lf)
                // gives LeftArm, and upperarm_rt gives RightArm.
                if (isLeft) { zone = BodyZone.LeftArm; return true; }
                if (isRight) { zone = BodyZone.RightArm; return true; }
            }

            if (lower.Contains("foot") || lower.Contains("ankle") || lower.Contains("shin") || lower.Contains("calf") ||
                lower.Contains("knee") || lower.Contains("thigh") || lower.Contains("leg") || lower.Contains("toe"))
            {
                if (isLeft) { zone = BodyZone.LeftLeg; return true; }
                if (isRight) { zone = BodyZone.RightLeg; return true; }
            }

            // Pelvis and hip names map to the stomach zone.
            if (lower.Contains("pelvis") || lower.Contains("hip") || lower.Contains("stomach") || lower.Contains("abdomen") || lower.Contains("groin") || lower.Contains("waist"))
            {
                zone = BodyZone.Stomach;
                return true;
            }

            // Spine and torso names map to the thorax.
            if (lower.Contains("chest") || lower.Contains("thorax") || lower.Contains("rib") || lower.Contains("sternum") || lower.Contains("spine") || lower.Contains("torso"))
            {
                zone = BodyZone.Thorax;
                return true;
            }

            return false;
        }

        /// <summary>
        /// Reads a bodyPart, part or limb member from the receiver and parses its text. Failing
        /// that, it walks the receiver and up to three parents, parsing each name, and stops on
        /// reaching a RigManager or PhysicsRig object.
        /// </summary>
        private static bool TryGetZoneFromReceiverComponent(Component receiverComp, out BodyZone zone)
        {
            zone = BodyZone.Thorax;
            if (receiverComp == null) return false;

            try
            {
                Type cType = receiverComp.GetType();
                BindingFlags flags = BindingFlags.Public | BindingFlags.NonPublic | BindingFlags.Instance | BindingFlags.IgnoreCase;
                PropertyInfo pBodyPart = cType.GetProperty("bodyPart", flags) ?? cType.GetProperty("part", flags) ?? cType.GetProperty("limb", flags);
                FieldInfo fBodyPart = cType.GetField("bodyPart", flags) ?? cType.GetField("_bodyPart", flags) ?? cType.GetField("limb", flags);

                // A property wins over a field. Any reflection error falls through to the name
                // walk.
                object rawPart = pBodyPart != null ? pBodyPart.GetValue(receiverComp) : (fBodyPart != null ? fBodyPart.GetValue(receiverComp) : null);
                if (rawPart != null && TryParseZoneFromString(rawPart.ToString(), out zone))
                {
                    return true;
                }
            }
            catch { }

            Transform curr = receiverComp.transform;
            for (int i = 0; i < 4 && curr != null; i++)
            {
                string nameStr = curr.name;
                if (nameStr.IndexOf("RigManager", StringComparison.OrdinalIgnoreCase) >= 0 ||
                    nameStr.IndexOf("PhysicsRig", StringComparison.OrdinalIgnoreCase) >= 0)
                {
                    break;
                }

                if (TryParseZoneFromString(nameStr, out zone))
                {
                    return true;
                }
                curr = curr.parent;
            }

            return false;
        }

        /// <summary>
        /// Resolves the hit zone through a chain of fallbacks and returns at the first that
        /// succeeds. The order is: the receiver's own part or names; the attack collider and two of
        /// its parents by name; the bone nearest the receiver's position; the bone nearest the
        /// collider point closest to the attack origin; the point on the attack ray nearest the
        /// chest; the origin itself; and finally Thorax.
        /// </summary>
        private static BodyZone DetermineHitZone(Component receiverComp, RigManager rig, object attackObj)
        {
            // Without a rig there are no bones to measure against.
            if (rig == null) return BodyZone.Thorax;

            if (TryGetZoneFromReceiverComponent(receiverComp, out BodyZone directZone)) return directZone;

            Collider attackCol = null;
            if (attackObj != null)
            {
                if (_attackColliderProp != null)
                    attackCol = _attackColliderProp.GetValue(attackObj) as Collider;
                else if (_attackColliderField != null)
                    attackCol = _attackColliderField.GetValue(attackObj) as Collider;
            }

            if (attackCol != null)
            {
                Transform curr = attackCol.transform;
                for (int i = 0; i < 3 && curr != null; i++)
                {
                    if (TryParseZoneFromString(curr.name, out BodyZone c)) return c;
                    curr = curr.parent;
                }
            }

            // The receiver's own position is used only when it is neither the rig's transform nor
            // its root, and the receiver is not a Player_Health component.
            if (receiverComp != null && receiverComp.transform != rig.transform && receiverComp.transform != rig.transform.root &&
                receiverComp.GetIl2CppType().Name != "Player_Health")
            {
                return FindZoneByImpactPoint(rig, receiverComp.transform.position);
            }

            Vector3 attackOrigin = Vector3.zero;
            bool hasOrigin = false;
            if (attackObj != null)
            {
                // An origin of exactly zero is treated as missing, as is a member that is absent
                // or does not hold a Vector3.
                if (_attackOriginProp != null && _attackOriginProp.GetValue(attackObj) is Vector3 v1 && v1 != Vector3.zero) { attackOrigin = v1; hasOrigin = true; }
                else if (_attackOriginField != null && _attackOriginField.GetValue(attackObj) is Vector3 v2 && v2 != Vector3.zero) { attackOrigin = v2; hasOrigin = true; }
            }

            if (attackCol != null)
            {
                // Without an origin, the collider's bounds centre stands in for the impact point.
                Vector3 point = attackCol.bounds.center;
                if (hasOrigin)
                {
                    // ClosestPoint gives the part of the collider nearest the origin. If the call
                    // fails, the bounds centre is kept.
                    try { point = attackCol.ClosestPoint(attackOrigin); } catch { }
                }
                return FindZoneByImpactPoint(rig, point);
            }

            if (hasOrigin && attackObj != null)
            {
                Vector3 dir = Vector3.zero;
                // Direction comes from the direction member, else from the negated normal, else it
                // stays zero.
                if (_attackDirectionProp != null && _attackDirectionProp.GetValue(attackObj) is Vector3 d1) dir = d1;
                else if (_attackDirectionField != null && _attackDirectionField.GetValue(attackObj) is Vector3 d2) dir = d2;
                else if (_attackNormalProp != null && _attackNormalProp.GetValue(attackObj) is Vector3 n1) dir = -n1;
                else if (_attackNormalField != null && _attackNormalField.GetValue(attackObj) is Vector3 n2) dir = -n2;

                Transform headM = Player.Head;
                // The chest is estimated 0.45 m below the head, or at the rig position when there
                // is no head.
                Vector3 chestApprox = headM != null ? headM.position - Vector3.up * 0.45f : rig.transform.position;

                if (dir.sqrMagnitude > 0.001f)
                {
                    dir.Normalize();
                    // Projects the chest onto the attack ray and clamps the distance at 0, so a
                    // ray pointing away from the player yields the origin itself. Example: with
                    // the origin 10 m straight ahead and the ray aimed at the chest, proj is 10
                    // and the impact lands at the chest.
                    float proj = Mathf.Max(0f, Vector3.Dot(chestApprox - attackOrigin, dir));
                    Vector3 impact = attackOrigin + (dir * proj);
                    return FindZoneByImpactPoint(rig, impact);
                }

                // With no usable direction, the origin is treated as the impact point.
                return FindZoneByImpactPoint(rig, attackOrigin);
            }

            return BodyZone.Thorax;
        }

        /// <summary>
        /// Returns the zone of the reference point nearest worldPoint. Head and hands prefer the
        /// player rig's own transforms; the rest are avatar bones resolved fresh on every call.
        /// Missing bones are skipped, and Thorax is returned when none exist.
        /// </summary>
        private static BodyZone FindZoneByImpactPoint(RigManager rig, Vector3 worldPoint)
        {
            Il2CppSLZ.VRMK.Avatar avatar = rig.avatar;
            Transform headB = Player.Head ?? ResolveAvatarBone(avatar, 10, new[] { "head" });
            Transform chestB = ResolveAvatarBone(avatar, 8, new[] { "chest" });
            Transform hipsB = ResolveAvatarBone(avatar, 0, new[] { "hips" });
            Transform lUpperArm = ResolveAvatarBone(avatar, 13, new[] { "left", "upper", "arm" });
            Transform lLowerArm = ResolveAvatarBone(avatar, 15, new[] { "left", "lower", "arm" });
            Transform lHand = Player.LeftHand != null ? Player.LeftHand.transform : ResolveAvatarBone(avatar, 17, new[] { "left", "hand" });
            Transform rUpperArm = ResolveAvatarBone(avatar, 14, new[] { "right", "upper", "arm" });
            Transform rLowerArm = ResolveAvatarBone(avatar, 16, new[] { "right", "lower", "arm" });
            Transform rHand = Player.RightHand != null ? Player.RightHand.transform : ResolveAvatarBone(avatar, 18, new[] { "right", "hand" });
            Transform lUpperLeg = ResolveAvatarBone(avatar, 1, new[] { "left", "upper", "leg" });
            Transform lLowerLeg = ResolveAvatarBone(avatar, 3, new[] { "left", "lower", "leg" });
            Transform lFoot = ResolveAvatarBone(avatar, 5, new[] { "left", "foot" });
            Transform rUpperLeg = ResolveAvatarBone(avatar, 2, new[] { "right", "upper", "leg" });
            Transform rLowerLeg = ResolveAvatarBone(avatar, 4, new[] { "right", "lower", "leg" });
            Transform rFoot = ResolveAvatarBone(avatar, 6, new[] { "right", "foot" });

            BodyZone bestZone = BodyZone.Thorax;
            float bestDist = float.MaxValue;

            // Strict less-than keeps the first candidate on a tie, so the head, tested first, wins
            // exact ties.
            void CheckCandidate(Transform bone, BodyZone zone)
            {
                if (bone == null) return;
                float d = Vector3.Distance(bone.position, worldPoint);
                if (d < bestDist)
                {
                    bestDist = d;
                    bestZone = zone;
                }
            }

            CheckCandidate(headB, BodyZone.Head);
            CheckCandidate(chestB, BodyZone.Thorax);
            CheckCandidate(hipsB, BodyZone.Stomach);
            // Upper arm, lower arm and hand all vote for the same arm zone. Example: a point 5 cm
            // from the left hand and 20 cm from the hips resolves to LeftArm.
            CheckCandidate(lUpperArm, BodyZone.LeftArm);
            CheckCandidate(lLowerArm, BodyZone.LeftArm);
            CheckCandidate(lHand, BodyZone.LeftArm);
            CheckCandidate(rUpperArm, BodyZone.RightArm);
            CheckCandidate(rLowerArm, BodyZone.RightArm);
            CheckCandidate(rHand, BodyZone.RightArm);
            CheckCandidate(lUpperLeg, BodyZone.LeftLeg);
            CheckCandidate(lLowerLeg, BodyZone.LeftLeg);
            CheckCandidate(lFoot, BodyZone.LeftLeg);
            CheckCandidate(rUpperLeg, BodyZone.RightLeg);
            CheckCandidate(rLowerLeg, BodyZone.RightLeg);
            CheckCandidate(rFoot, BodyZone.RightLeg);

            return bestZone;
        }

        /// <summary>
        /// Applies damage to one zone. Direct hits first roll bleed, fracture and contusion on the
        /// full damage, then take HP from the zone. Damage beyond the zone's HP, or all of it if
        /// the zone is already blacked, spreads over the living zones. A direct hit that blacks the
        /// head or thorax, or lands on either while blacked, ends the player's life; DOT ticks skip
        /// both the rolls and this vital check.
        /// </summary>
        private static void ApplyLimbDamage(BodyZone zone, float damage, bool isDotTick, bool isBallistic)
        {
            // Damage arriving after death handling is dropped until a respawn resets the state.
            if (damage <= 0f || _isDeadHandled) return;

            int idx = (int)zone;
            float curHp = CurrentZoneHp[idx];

            if (!isDotTick)
            {
                // The rolls run before HP changes and use the full damage, so a hit on a blacked
                // limb can still make it bleed or fracture.
                RollBleedOnHit(zone, damage, isBallistic);
                RollFractureOnHit(zone, damage, isBallistic);
                RollContusionOnHit(zone, damage, isBallistic);
            }

            if (curHp > 0f)
            {
                // Example: a left arm at 10 HP takes 30. It drops to 0 and 20 overflows, which
                // DistributeBlackedLimbOverflow scales by 0.7 to 14.
                float dmgToZone = Mathf.Min(curHp, damage);
                CurrentZoneHp[idx] = curHp - dmgToZone;
                float overflow = damage - dmgToZone;

                // Remainders of 0.01 or less snap to 0, so the zone reads as blacked everywhere.
                if (CurrentZoneHp[idx] <= 0.01f)
                {
                    CurrentZoneHp[idx] = 0f;
                    if (!isDotTick && (zone == BodyZone.Head || zone == BodyZone.Thorax))
                    {
                        Instance?.LoggerInstance.Msg($"[Limbs+] Fatal hit to {ZoneLabels[idx]}!");
                        TriggerLimbDeath();
                        // Returns straight after death, so no overflow or hit log follows.
                        return;
                    }
                }

                if (overflow > 0f)
                {
                    DistributeBlackedLimbOverflow(zone, overflow, isDotTick);
                }
            }
            else
            {
                if (!isDotTick && (zone == BodyZone.Head || zone == BodyZone.Thorax))
                {
                    Instance?.LoggerInstance.Msg($"[Limbs+] Fatal hit to blacked {ZoneLabels[idx]}!");
                    TriggerLimbDeath();
                    return;
                }
                // A blacked arm, leg or stomach passes the whole hit on as overflow, scaled by its
                // zone multiplier.
                DistributeBlackedLimbOverflow(zone, damage, isDotTick);
            }

            if (!isDotTick)
            {
                // The log has 440 written in as a fixed number; it is the sum of MaxZoneHp.
                Instance?.LoggerInstance.Msg($"[Limbs+] Hit {ZoneLabels[idx]} (-{damage:F1}) -> {CurrentZoneHp[idx]:F1}/{MaxZoneHp[idx]:F0} | Total: {GetTotalCurrentHp():F1}/440");
            }

            // Checked on every call, DOT ticks included, so a sprint tick can still end the
            // player's life.
            if (GetTotalCurrentHp() <= 0.5f)
            {
                TriggerLimbDeath();
            }
        }

        /// <summary>
        /// Rolls for an arterial bleed first and, only if that roll is skipped or misses, for a
        /// light bleed. Arterial needs 26 damage, or 14 on a zone already bleeding lightly; light
        /// needs 10 damage and no bleed on the zone. Example: a 30 ballistic hit on an arm has a
        /// 0.55 arterial chance and, on a miss, a 0.90 light chance.
        /// </summary>
        private static void RollBleedOnHit(BodyZone zone, float damage, bool isBallistic)
        {
            int idx = (int)zone;
            var isTorso = zone == BodyZone.Thorax || zone == BodyZone.Stomach;

            // Arterial (Level 2) Chance
            if (!ArterialBleeds[idx] && (damage >= 26f || (LightBleeds[idx] && damage >= 14f)))
            {
                double chance;
                // Damage of 46 or more uses 0.92 for any zone. Otherwise thorax and stomach use
                // 0.62 for ballistic hits or 0.35 for others, and arms, legs and head use 0.55 or
                // 0.30.
                if (damage >= 46f) chance = 0.92;
                else if (isTorso) chance = isBallistic ? 0.62 : 0.35;
                else chance = isBallistic ? 0.55 : 0.30;

                if (Rng.NextDouble() < chance)
                {
                    ArterialBleeds[idx] = true;
                    // An arterial bleed replaces a light one on the same zone.
                    LightBleeds[idx] = false;
                    TriggerNewInjuryBlurPulse();
                    Instance?.LoggerInstance.Msg($"[Limbs+] ARTERIAL BLEED (Level 2) on {ZoneLabels[idx]}!");
                    return;
                }
            }

            // Light (Level 1) Bleed Chance
            if (!ArterialBleeds[idx] && !LightBleeds[idx] && damage >= 10f)
            {
                double chance;
                // Damage of 22 or more gives 0.90 on any zone. Below that, torso zones roll 0.68
                // for ballistic hits or 0.35 for others, and limbs and head 0.55 or 0.30.
                if (damage >= 22f) chance = 0.90;
                else if (isTorso) chance = isBallistic ? 0.68 : 0.35;
                else chance = isBallistic ? 0.55 : 0.30;

                if (Rng.NextDouble() < chance)
                {
                    LightBleeds[idx] = true;
                    TriggerNewInjuryBlurPulse();
                    Instance?.LoggerInstance.Msg($"[Limbs+] Light Bleed (Level 1) on {ZoneLabels[idx]}!");
                }
            }
        }

        /// <summary>
        /// Rolls a fracture on an arm or leg that is not already fractured, for hits of 10 damage
        /// or more.
        /// </summary>
        private static void RollFractureOnHit(BodyZone zone, float damage, bool isBallistic)
        {
            if (zone != BodyZone.LeftArm && zone != BodyZone.RightArm && zone != BodyZone.LeftLeg && zone != BodyZone.RightLeg) return;

            int idx = (int)zone;
            if (Fractures[idx] || damage < 10f) return;

            double chance;
            // Ballistic hits need 12 damage: 0.25 from 12, 0.45 from 25 and 0.75 from 45. Other
            // hits start at 10: 0.30, then 0.55 from 20 and 0.80 from 35. A 30-damage hit
            // therefore breaks a limb with chance 0.45 if ballistic or 0.55 if blunt.
            if (isBallistic)
            {
                if (damage >= 45f) chance = 0.75;
                else if (damage >= 25f) chance = 0.45;
                else if (damage >= 12f) chance = 0.25;
                else return;
            }
            else
            {
                if (damage >= 35f) chance = 0.80;
                else if (damage >= 20f) chance = 0.55;
                else chance = 0.30;
            }

            if (Rng.NextDouble() < chance)
            {
                Fractures[idx] = true;
                TriggerNewInjuryBlurPulse();
                Instance?.LoggerInstance.Msg($"[Limbs+] FRACTURE on {ZoneLabels[idx]}!");
            }
        }

        /// <summary>
        /// A head hit of 8 or more rolls a contusion lasting 8 + damage × 0.25 seconds, clamped to
        /// 8–16, so a 20-damage hit gives 13 s. Any other hit of 45 or more has a 0.65 chance of a
        /// 10 s contusion.
        /// </summary>
        private static void RollContusionOnHit(BodyZone zone, float damage, bool isBallistic)
        {
            if (zone == BodyZone.Head && damage >= 8f)
            {
                // Damage of 18 or more gives 0.95 regardless of kind. Below that, blunt hits stun
                // more often than ballistic ones.
                double chance = damage >= 18f ? 0.95 : (isBallistic ? 0.75 : 0.85);
                if (Rng.NextDouble() < chance)
                {
                    ApplyContusion(Mathf.Clamp(8f + damage * 0.25f, 8f, 16f));
                }
            }
            else if (damage >= 45f && Rng.NextDouble() < 0.65)
            {
                ApplyContusion(10f);
            }
        }

        /// <summary>
        /// Scales the overflow by its source zone, 1.5 for the stomach, 0.7 for arms and 1.0
        /// otherwise. It then splits the result among zones still above 0 in proportion to their
        /// max HP, including the source if it still has HP. Example with all zones alive: a 0.8
        /// light-bleed tick on an arm becomes 0.56, and the thorax takes 0.56 × 85 / 440 ≈ 0.11.
        /// </summary>
        private static void DistributeBlackedLimbOverflow(BodyZone sourceZone, float rawOverflow, bool isDotTick)
        {
            float multiplier = 1f;
            if (sourceZone == BodyZone.Stomach) multiplier = 1.5f;
            else if (sourceZone == BodyZone.LeftArm || sourceZone == BodyZone.RightArm) multiplier = 0.7f;
            else if (sourceZone == BodyZone.LeftLeg || sourceZone == BodyZone.RightLeg) multiplier = 1.0f;

            float scaledOverflow = rawOverflow * multiplier;
            float totalAvailable = 0f;
            for (int i = 0; i < 7; i++)
            {
                // Weights use max HP, not current HP, so a nearly empty zone takes as large a
                // share as a full one of the same size.
                if (CurrentZoneHp[i] > 0f) totalAvailable += MaxZoneHp[i];
            }

            // When every zone is at 0 there is nowhere to spread the damage, and the player's life
            // ends, even on a DOT tick.
            if (totalAvailable <= 0.01f)
            {
                TriggerLimbDeath();
                return;
            }

            for (int i = 0; i < 7; i++)
            {
                if (CurrentZoneHp[i] <= 0f) continue;
                float zoneDmg = scaledOverflow * (MaxZoneHp[i] / totalAvailable);
                // The part of a zone's share beyond its remaining HP is lost, not passed on again.
                CurrentZoneHp[i] = Mathf.Max(0f, CurrentZoneHp[i] - zoneDmg);
            }

            // Only direct overflow can end the player's life by emptying the head or thorax. DOT
            // overflow can leave them at 0 without triggering death here.
            if (!isDotTick && (CurrentZoneHp[(int)BodyZone.Head] <= 0.01f || CurrentZoneHp[(int)BodyZone.Thorax] <= 0.01f))
            {
                TriggerLimbDeath();
            }
        }

        /// <summary>
        /// Applies bleed ticks on fixed global timers, then watches vertical speed to score hard
        /// landings.
        /// </summary>
        private static void ProcessBleedsAndFallImpact()
        {
            if (_isDeadHandled) return;

            if (Time.unscaledTime >= _nextLightBleedTime)
            {
                // Every 6 s each light-bleeding zone spreads 0.8 raw damage, and every 3.5 s each
                // arterial one spreads 1.8. Both go straight to DistributeBlackedLimbOverflow as
                // DOT and bypass the zone's own HP step, so bleeding ends life only through the
                // all-zones-empty branch there.
                _nextLightBleedTime = Time.unscaledTime + 6.0f;
                for (int i = 0; i < 7; i++)
                {
                    if (LightBleeds[i])
                    {
                        DistributeBlackedLimbOverflow((BodyZone)i, 0.8f, true);
                    }
                }
            }

            if (Time.unscaledTime >= _nextArterialBleedTime)
            {
                _nextArterialBleedTime = Time.unscaledTime + 3.5f;
                for (int i = 0; i < 7; i++)
                {
                    if (ArterialBleeds[i])
                    {
                        DistributeBlackedLimbOverflow((BodyZone)i, 1.8f, true);
                    }
                }
            }

            PhysicsRig physRig = Player.GetPhysicsRig();
            if (physRig != null)
            {
                Rigidbody rb = physRig.GetComponentInChildren<Rigidbody>();
                if (rb != null)
                {
                    float vy = rb.velocity.y;
                    // Falling faster than 2 m/s records the peak speed.
                    if (vy < -2.0f)
                    {
                        float fallPeak = -vy;
                        if (fallPeak > _maxFallSpeed) _maxFallSpeed = fallPeak;
                    }
                    else if (_maxFallSpeed >= 6.8f && vy > -1.5f && Time.unscaledTime >= _nextFallCheckTime)
                    {
                        // A landing is scored once speed rises above −1.5 m/s after a peak of at
                        // least 6.8 m/s, at most once per second. The peak is cleared before
                        // damage, so the same fall cannot be scored twice.
                        _nextFallCheckTime = Time.unscaledTime + 1.0f;
                        float storedPeak = _maxFallSpeed;
                        _maxFallSpeed = 0f;

                        ApplyFallDamageAndFracture(storedPeak);
                    }
                    else if (vy >= -1.0f)
                    {
                        // Slow movement clears the peak. A landing that arrives before the
                        // one-second window has passed reaches this branch and is cleared without
                        // damage.
                        _maxFallSpeed = 0f;
                    }
                }
            }
        }

        /// <summary>
        /// Turns landing speed into leg damage and fracture rolls. Effective speed is the speed
        /// minus 6, at least 0.8, and total damage is 14 per unit, split evenly over both legs. At
        /// 9 m/s: 3 × 14 = 42, so 21 per leg, and the fracture chance 0.35 + 3 × 0.22 is capped at
        /// 1.0. At the 6.8 m/s threshold: 11.2 total, 5.6 per leg, and a chance of about 0.53.
        /// </summary>
        private static void ApplyFallDamageAndFracture(float fallSpeed)
        {
            float effSpeed = Mathf.Max(0.8f, fallSpeed - 6.0f);
            float totalFallDmg = effSpeed * 14.0f;
            float perLegDmg = totalFallDmg * 0.5f;

            // The leg damage is applied as a DOT tick, so it triggers no injury rolls of its own;
            // the fracture rolls below take their place.
            ApplyLimbDamage(BodyZone.LeftLeg, perLegDmg, true, false);
            ApplyLimbDamage(BodyZone.RightLeg, perLegDmg, true, false);

            double fractureChance = Math.Min(1.0, 0.35 + (effSpeed * 0.22));
            bool brokeSomething = false;

            // Each leg rolls on its own, and an existing fracture is left as it is.
            if (!Fractures[(int)BodyZone.LeftLeg] && Rng.NextDouble() < fractureChance)
            {
                Fractures[(int)BodyZone.LeftLeg] = true;
                brokeSomething = true;
            }
            if (!Fractures[(int)BodyZone.RightLeg] && Rng.NextDouble() < fractureChance)
            {
                Fractures[(int)BodyZone.RightLeg] = true;
                brokeSomething = true;
            }

            if (brokeSomething)
            {
                TriggerNewInjuryBlurPulse();
            }

            // Landings of 10.5 m/s or more also have a 0.65 chance of a 9 s contusion.
            if (fallSpeed >= 10.5f && Rng.NextDouble() < 0.65)
            {
                ApplyContusion(9f);
            }

            Instance?.LoggerInstance.Msg($"[Limbs+] Hard landing ({fallSpeed:F1} m/s): -{perLegDmg:F1} HP/leg | Fractures: L={Fractures[(int)BodyZone.LeftLeg]}, R={Fractures[(int)BodyZone.RightLeg]}");
        }

        /// <summary>
        /// Ends the player's life once. It sets the death flags first, so the Death prefix lets the
        /// call through, then empties the thorax for the display and invokes Player_Health.Death on
        /// the local rig. When no Death method is found, it writes 0 into the health value instead.
        /// </summary>
        private static void TriggerLimbDeath()
        {
            if (_isDeadHandled) return;
            _isDeadHandled = true;
            _deathHandledTime = Time.unscaledTime;
            // This must be true before Death is invoked below, or OnPlayerDeathPrefix would block
            // the call.
            _allowVanillaDeath = true;

            CurrentZoneHp[(int)BodyZone.Thorax] = 0f;

            if (_localRig != null && _playerHealthType != null)
            {
                try
                {
                    Component comp = CastToFoundType(_localRig.GetComponentInChildren(Il2CppType.From(_playerHealthType), true), _playerHealthType);
                    if (comp != null)
                    {
                        MethodInfo deathM = _playerHealthType.GetMethod("Death", BindingFlags.Public | BindingFlags.NonPublic | BindingFlags.Instance);
                        if (deathM != null)
                        {
                            deathM.Invoke(comp, null);
                            return;
                        }

                        SetFloatMember(comp, _currHealthProp, _currHealthField, 0f);
                    }
                }
                catch { }
            }
        }

        /// <summary>
        /// Keeps the game's health value and the zones in step each frame. It reads the game's max
        /// and current health, spots respawns and full heals, and turns drops the prefixes missed
        /// into limb damage. It then writes back max × zone fraction, never below 8%, so the game's
        /// health tracks the zones and cannot reach zero through this sync.
        /// </summary>
        private static void SyncAndCaptureVanillaHealth(RigManager rig)
        {
            if (rig == null || _playerHealthType == null) return;

            try
            {
                Component healthComp = CastToFoundType(rig.GetComponentInChildren(Il2CppType.From(_playerHealthType), true), _playerHealthType);
                if (healthComp == null) return;

                float vMax = GetFloatMember(healthComp, _maxHealthProp, _maxHealthField, BaseMaxStamina);
                // A max of 1 or less, or an unreadable one, is replaced by 100.
                if (vMax <= 1f) vMax = BaseMaxStamina;

                float vCurr = GetFloatMember(healthComp, _currHealthProp, _currHealthField, vMax);

                if (_isDeadHandled)
                {
                    // After death, the sync waits 0.65 s, then treats game health back at 75% of
                    // max or more as a respawn.
                    if (Time.unscaledTime - _deathHandledTime > 0.65f && vCurr >= vMax * 0.75f)
                    {
                        ResetAllLimbs();
                        _spawnGraceUntilTime = Time.unscaledTime + 1.5f;
                        _lastSyncedVanillaHp = vMax;
                        Instance?.LoggerInstance.Msg("[Limbs+] Respawn detected — limbs reset to 440/440 HP.");
                    }
                    return;
                }

                // A jump of more than 18 above the last synced value that reaches 85% of max is
                // read as a full heal or respawn from outside the mod.
                if (_lastSyncedVanillaHp > 0f && vCurr > _lastSyncedVanillaHp + 18f && vCurr >= vMax * 0.85f)
                {
                    ResetAllLimbs();
                    _spawnGraceUntilTime = Time.unscaledTime + 1.2f;
                    _lastSyncedVanillaHp = vMax;
                    Instance?.LoggerInstance.Msg("[Limbs+] Full restore / Respawn detected — limbs reset.");
                    return;
                }

                // The zone fraction is clamped to 8%–100%. Zones totalling 20 of 440 still give 8%
                // of max, which keeps the game's value above zero.
                float totalPercentage = Mathf.Clamp(GetTotalCurrentHp() / GetTotalMaxHp(), 0.08f, 1f);
                float targetVanillaHp = vMax * totalPercentage;

                // During grace the game's health is overwritten with the zone mirror, and no drop
                // is read as damage.
                if (Time.unscaledTime < _spawnGraceUntilTime)
                {
                    SetFloatMember(healthComp, _currHealthProp, _currHealthField, targetVanillaHp);
                    _lastSyncedVanillaHp = targetVanillaHp;
                    return;
                }

                if (_lastSyncedVanillaHp > 0f && vCurr < _lastSyncedVanillaHp - 1f)
                {
                    float dropAmt = _lastSyncedVanillaHp - vCurr;
                    // A drop is converted to limb damage by the ratio 440 / max and capped at 90.
                    // With max 100, a drop from 80 to 70 becomes 44 limb damage.
                    float limbDmgApplied = Mathf.Min(90f, dropAmt * (GetTotalMaxHp() / vMax));

                    // The zone and kind of a hit detected within 0.25 s are reused. Otherwise the
                    // damage lands on the thorax as ballistic.
                    BodyZone fallbackZone = (Time.unscaledTime - _lastDetectedHitTime <= 0.25f) ? _lastDetectedHitZone : BodyZone.Thorax;
                    bool fallbackBallistic = (Time.unscaledTime - _lastDetectedHitTime <= 0.25f) ? _lastDetectedHitBallistic : true;

                    ApplyLimbDamage(fallbackZone, limbDmgApplied, false, fallbackBallistic);
                    // If the converted damage ended the player's life, the write-back is skipped.
                    if (_isDeadHandled) return;
                }

                totalPercentage = Mathf.Clamp(GetTotalCurrentHp() / GetTotalMaxHp(), 0.08f, 1f);
                targetVanillaHp = vMax * totalPercentage;

                // The value is rewritten only when it differs by more than 0.05, but the baseline
                // is always updated.
                if (Mathf.Abs(vCurr - targetVanillaHp) > 0.05f)
                {
                    SetFloatMember(healthComp, _currHealthProp, _currHealthField, targetVanillaHp);
                }
                _lastSyncedVanillaHp = targetVanillaHp;
            }
            catch { }
        }

        /// <summary>
        /// Lowers hand joint springs on a bad arm, meaning one that is blacked or fractured while
        /// no painkiller is active. Each matching joint's angular springs are set to 22% of the
        /// baseline times a tremor factor swinging between 0.65 and 1.35 at 22 rad/s, about 3.5
        /// times per second. Grip strength therefore wavers between about 14% and 30%. Good arms
        /// get the baseline back every frame.
        /// </summary>
        private static void ApplyArmWeaknessAndTremor()
        {
            bool hasPk = HasActivePainkiller();
            bool leftArmBad = !hasPk && (CurrentZoneHp[(int)BodyZone.LeftArm] <= 0f || Fractures[(int)BodyZone.LeftArm]);
            bool rightArmBad = !hasPk && (CurrentZoneHp[(int)BodyZone.RightArm] <= 0f || Fractures[(int)BodyZone.RightArm]);

            PhysicsRig physRig = Player.GetPhysicsRig();
            if (physRig == null) return;

            _tremorPhase += Time.deltaTime * 22f;
            float tremorMod = 1.0f + Mathf.Sin(_tremorPhase) * 0.35f;

            ConfigurableJoint[] allJoints = physRig.GetComponentsInChildren<ConfigurableJoint>(true);
            for (int i = 0; i < allJoints.Length; i++)
            {
                ConfigurableJoint joint = allJoints[i];
                if (joint == null) continue;

                string n = joint.name.ToLowerInvariant();
                // Joints are matched by name: hand plus lf or left, or hand plus rt or right.
                bool isLHand = n.Contains("hand") && (n.Contains("lf") || n.Contains("left"));
                bool isRHand = n.Contains("hand") && (n.Contains("rt") || n.Contains("right"));

                if (!isLHand && !isRHand) continue;

                int jId = joint.GetInstanceID();
                JointDrive drv = joint.angularXDrive;
                // The baseline is taken once per joint id, while its spring is above 1 and before
                // any change, so later frames scale from the original.
                if (!_defaultJointSprings.ContainsKey(jId) && drv.positionSpring > 1f)
                {
                    _defaultJointSprings[jId] = drv.positionSpring;
                }

                if (_defaultJointSprings.TryGetValue(jId, out float baseSpring))
                {
                    float targetSpring = (isLHand ? leftArmBad : rightArmBad) ? (baseSpring * 0.22f * tremorMod) : baseSpring;

                    // The X and YZ drives both take the same spring value. JointDrive is a struct,
                    // so each one is copied, edited and assigned back.
                    JointDrive drvX = joint.angularXDrive; drvX.positionSpring = targetSpring; joint.angularXDrive = drvX;
                    JointDrive drvYZ = joint.angularYZDrive; drvYZ.positionSpring = targetSpring; joint.angularYZDrive = drvYZ;
                }
            }
        }

        /// <summary>
        /// Shows the contusion tint and vignette, and the short new-injury flash, on the
        /// head-mounted canvas. These effects read the raw contusion timer, so a painkiller does
        /// not hide them.
        /// </summary>
        private static void UpdateScreenEffects()
        {
            float now = Time.unscaledTime;
            bool isContused = now < _contusionUntilTime;
            bool isPulsingBlur = now < _injuryBlurPulseUntil;

            // With neither effect running, the overlay is hidden, and it is never built until one
            // is needed.
            if (!isContused && !isPulsingBlur)
            {
                if (_screenFxRoot != null && _screenFxRoot.activeSelf) _screenFxRoot.SetActive(false);
                return;
            }

            EnsureScreenFxOverlay();
            if (_screenFxRoot == null) return;
            if (!_screenFxRoot.activeSelf) _screenFxRoot.SetActive(true);

            if (isContused)
            {
                // Fraction of the contusion still left, smoothed, so the tint starts at full
                // strength and eases to nothing at the end.
                float contusRatio = Mathf.Clamp01((_contusionUntilTime - now) / Mathf.Max(1f, _contusionDuration));
                float fade = Mathf.SmoothStep(0f, 1f, contusRatio);

                // Red fill alpha is 0.08 with a ±0.02 wobble at 5.5 rad/s, scaled by the fade and
                // capped at 0.16. The edges use 0.28 ± 0.06 at 6.2 rad/s.
                float redOpac = 0.08f * fade + (Mathf.Sin(now * 5.5f) * 0.02f * fade);
                if (_redTintOverlay != null) _redTintOverlay.color = new Color(0.85f, 0.08f, 0.08f, Mathf.Clamp(redOpac, 0f, 0.16f));

                float edgeOpac = (0.28f + (Mathf.Sin(now * 6.2f) * 0.06f)) * fade;
                Color edgeC = new Color(0.75f, 0.10f, 0.10f, Mathf.Clamp01(edgeOpac));
                for (int i = 0; i < 4; i++)
                {
                    if (_vignetteEdges[i] != null) _vignetteEdges[i].color = edgeC;
                }
            }
            else
            {
                if (_redTintOverlay != null) _redTintOverlay.color = Color.clear;
                for (int i = 0; i < 4; i++)
                {
                    if (_vignetteEdges[i] != null) _vignetteEdges[i].color = Color.clear;
                }
            }

            if (isPulsingBlur && _pulseBlurOverlay != null)
            {
                // Flash progress runs from 0 to 1 over 0.6 s and is shaped by sin(π·t), so alpha
                // rises to 0.22 at 0.3 s and falls back to 0.
                float pulseRatio = 1f - Mathf.Clamp01((_injuryBlurPulseUntil - now) / 0.6f);
                float bell = Mathf.Sin(pulseRatio * Mathf.PI);
                _pulseBlurOverlay.color = new Color(0.9f, 0.18f, 0.18f, 0.22f * bell);
            }
            else if (_pulseBlurOverlay != null)
            {
                _pulseBlurOverlay.color = Color.clear;
            }
        }

        /// <summary>
        /// Builds the tint canvas once, as a child of the head placed 14 cm ahead of it. At scale
        /// 0.0012 the 420-unit square is about 0.5 m across, spanning roughly 120 degrees at that
        /// distance.
        /// </summary>
        private static void EnsureScreenFxOverlay()
        {
            if (_screenFxRoot != null) return;
            Transform head = Player.Head;
            if (head == null && Camera.main != null) head = Camera.main.transform;
            if (head == null) return;

            _screenFxRoot = new GameObject("LimbsPlus_ScreenFx");
            _screenFxRoot.transform.SetParent(head, false);
            _screenFxRoot.transform.localPosition = new Vector3(0f, 0f, 0.14f);
            _screenFxRoot.transform.localRotation = Quaternion.identity;
            _screenFxRoot.transform.localScale = Vector3.one * 0.0012f;

            Canvas cvs = _screenFxRoot.AddComponent<Canvas>();
            cvs.renderMode = RenderMode.WorldSpace;
            cvs.sortingOrder = 999;

            RectTransform rt = _screenFxRoot.GetComponent<RectTransform>();
            rt.sizeDelta = new Vector2(420f, 420f);

            _redTintOverlay = CreateSolidOverlayRect(_screenFxRoot.transform, "RedTint", Vector2.zero, Vector2.one, Vector2.zero, Vector2.zero);
            _pulseBlurOverlay = CreateSolidOverlayRect(_screenFxRoot.transform, "PulseBlur", Vector2.zero, Vector2.one, Vector2.zero, Vector2.zero);

            // Edge strips are 55 units thick, about 6.6 cm, each anchored to one side of the
            // square.
            _vignetteEdges[0] = CreateSolidOverlayRect(_screenFxRoot.transform, "VigTop", new Vector2(0, 1), new Vector2(1, 1), new Vector2(0, -55f), Vector2.zero);
            _vignetteEdges[1] = CreateSolidOverlayRect(_screenFxRoot.transform, "VigBot", new Vector2(0, 0), new Vector2(1, 0), Vector2.zero, new Vector2(0, 55f));
            _vignetteEdges[2] = CreateSolidOverlayRect(_screenFxRoot.transform, "VigLeft", new Vector2(0, 0), new Vector2(0, 1), Vector2.zero, new Vector2(55f, 0));
            _vignetteEdges[3] = CreateSolidOverlayRect(_screenFxRoot.transform, "VigRight", new Vector2(1, 0), new Vector2(1, 1), new Vector2(-55f, 0), Vector2.zero);
        }

        /// <summary>
        /// Creates a transparent, non-raycast solid Image placed by the given anchors and offsets.
        /// Callers set the colour.
        /// </summary>
        private static Image CreateSolidOverlayRect(Transform parent, string name, Vector2 aMin, Vector2 aMax, Vector2 oMin, Vector2 oMax)
        {
            GameObject go = new GameObject(name);
            go.transform.SetParent(parent, false);
            Image img = go.AddComponent<Image>();
            img.sprite = _solidWhiteSprite;
            img.color = Color.clear;
            img.raycastTarget = false;
            RectTransform rt = img.rectTransform;
            rt.anchorMin = aMin;
            rt.anchorMax = aMax;
            rt.offsetMin = oMin;
            rt.offsetMax = oMax;
            return img;
        }

        // ==================== WristHub & XRay Stylized Panel ====================
        private static void OpenBodyHpSection()
        {
            if (_isBodySectionOpen || Time.unscaledTime < _openCooldownUntil) return;
            _openCooldownUntil = Time.unscaledTime + 0.35f;
            SetBodyHudOpen(true);
            Instance?.LoggerInstance.Msg("[Limbs+] Opened Tarkov Mosaic WristHub HUD.");
        }

        /// <summary>
        /// Opening builds the panel if needed, snaps it to the wrist and refreshes its data;
        /// closing only hides it, so it is reused on the next open. Both directions block button
        /// pokes for 0.4 s, so the finger that triggered the change cannot press a button at once.
        /// </summary>
        private static void SetBodyHudOpen(bool open)
        {
            _isBodySectionOpen = open;
            _pokeCooldownUntil = Time.unscaledTime + 0.4f;

            if (!open)
            {
                _hasWristPoseInitialized = false;
                if (_bodyHudCanvasGo != null && _bodyHudCanvasGo.activeSelf) _bodyHudCanvasGo.SetActive(false);
            }
            else
            {
                EnsureBodyHudBuilt();
                if (_bodyHudCanvasGo == null) return;

                _hasWristPoseInitialized = false;
                UpdateWristAnchorPose(true);
                _bodyHudCanvasGo.SetActive(true);
                if (_bodyHudPanelGo != null) _bodyHudPanelGo.SetActive(true);
                RefreshBodyPanelData();
            }
        }

        /// <summary>
        /// Places the canvas above the left hand, angled to face the head. The target is 13.5 cm
        /// above the hand, 5.5 cm toward the head horizontally and 3 cm to the side. Without a left
        /// hand it sits 48 cm ahead of the head and 5 cm down. Smoothing uses 1 − e^(−k·dt), which
        /// is independent of frame rate: at 90 fps the position moves about 23% of the way each
        /// frame and the rotation about 18%.
        /// </summary>
        private static void UpdateWristAnchorPose(bool instant)
        {
            if (_bodyHudCanvasGo == null) return;
            Transform head = Player.Head;
            if (head == null && Camera.main != null) head = Camera.main.transform;
            Transform left = Player.LeftHand != null ? Player.LeftHand.transform : null;

            Vector3 targetPos;
            Quaternion targetRot;

            if (left != null && head != null)
            {
                Vector3 towardHead = head.position - left.position;
                Vector3 flatDir = new Vector3(towardHead.x, 0f, towardHead.z);
                // When the hand is directly below the head, the flat direction falls back to the
                // opposite of the head's forward.
                if (flatDir.sqrMagnitude < 0.001f) flatDir = -head.forward;
                flatDir.Normalize();

                // The cross product of world up with the flat direction gives a horizontal
                // sideways vector for the small side offset.
                Vector3 sideDir = (Vector3.Cross(Vector3.up, -flatDir)).normalized;
                targetPos = left.position + (Vector3.up * 0.135f) + (flatDir * 0.055f) + (sideDir * 0.03f);

                Vector3 faceDir = (targetPos - head.position).normalized;
                // Looking from the head toward the panel points the panel's forward away from the
                // viewer, which turns the readable side of a world-space UI toward the head.
                targetRot = Quaternion.LookRotation(faceDir, Vector3.up);
            }
            else if (head != null)
            {
                targetPos = head.position + (head.forward * 0.48f) + (Vector3.up * -0.05f);
                targetRot = Quaternion.LookRotation((targetPos - head.position).normalized, Vector3.up);
            }
            else return;

            if (instant || !_hasWristPoseInitialized)
            {
                _bodyHudCanvasGo.transform.position = targetPos;
                _bodyHudCanvasGo.transform.rotation = targetRot;
                _hasWristPoseInitialized = true;
            }
            else
            {
                float alpha = 1f - Mathf.Exp(-24f * Time.unscaledDeltaTime);
                float rAlpha = 1f - Mathf.Exp(-18f * Time.unscaledDeltaTime);
                _bodyHudCanvasGo.transform.position = Vector3.Lerp(_bodyHudCanvasGo.transform.position, targetPos, alpha);
                _bodyHudCanvasGo.transform.rotation = Quaternion.Slerp(_bodyHudCanvasGo.transform.rotation, targetRot, rAlpha);
            }
            // Scale 0.00046 makes the 540 × 670 canvas about 25 × 31 cm.
            _bodyHudCanvasGo.transform.localScale = new Vector3(0.00046f, 0.00046f, 0.00046f);
        }

        /// <summary>
        /// Watches the game's radial menu. The menu appearing closes the panel; targeting its BODY
        /// HP label and pulling a trigger opens it, and so does the menu closing while the label is
        /// targeted or within 0.25 s after. While the panel is open, it is then repositioned,
        /// refreshed and checked for finger pokes.
        /// </summary>
        private static void UpdateRadialAndWristHud(RigManager rig)
        {
            Transform activeRadial = FindLocalRadialPageViewTransform(rig);
            if (activeRadial != null)
            {
                // The panel closes on the frame the radial appears, so the two never show
                // together.
                if (!_wasRadialActiveLastFrame && _isBodySectionOpen)
                {
                    SetBodyHudOpen(false);
                }

                bool targeted = CheckRadialBodySectorTargeted(activeRadial);
                if (targeted)
                {
                    _isBodySectorTargeted = true;
                    _lastBodyTargetedTime = Time.unscaledTime;

                    if (IsAnyTriggerPressed())
                    {
                        _isBodySectorTargeted = false;
                        OpenBodyHpSection();
                    }
                }
                else
                {
                    _isBodySectorTargeted = false;
                }

                _wasRadialActiveLastFrame = true;
            }
            else
            {
                // Closing the radial with the label targeted opens the panel.
                if (_wasRadialActiveLastFrame && !_isBodySectionOpen && (_isBodySectorTargeted || (Time.unscaledTime - _lastBodyTargetedTime <= 0.25f)))
                {
                    _isBodySectorTargeted = false;
                    _lastBodyTargetedTime = -10f;
                    OpenBodyHpSection();
                }

                _wasRadialActiveLastFrame = false;
                _isBodySectorTargeted = false;
            }

            // activeSelf is checked as well, since the open flag can be true while the canvas
            // failed to build.
            if (_isBodySectionOpen && _bodyHudCanvasGo != null && _bodyHudCanvasGo.activeSelf)
            {
                UpdateWristAnchorPose(false);
                RefreshBodyPanelData();
                ProcessIndexFingerPoke(rig);
            }
        }

        /// <summary>
        /// Picks one fingertip, converts it into panel space, and drives the cursor and every
        /// button from it. One panel unit is about 0.46 mm, and negative z is the side facing the
        /// player.
        /// </summary>
        private static void ProcessIndexFingerPoke(RigManager rig)
        {
            if (_panelRectTransform == null) return;

            Vector3 rPos = GetIndexFingertipPosition(rig, true);
            Vector3 lPos = GetIndexFingertipPosition(rig, false);

            Vector3 selectedTipPos = rPos;
            bool isRightSelected = true;
            if (rPos != Vector3.zero && lPos != Vector3.zero)
            {
                float rDist = Vector3.Distance(rPos, _panelRectTransform.position);
                float lDist = Vector3.Distance(lPos, _panelRectTransform.position);
                // The right hand is used unless the left is clearly closer, under 72% of the
                // right's distance. Example: right at 0.30 m and left at 0.20 m selects the left,
                // since 0.20 < 0.216.
                if (lDist < rDist * 0.72f)
                {
                    selectedTipPos = lPos;
                    isRightSelected = false;
                }
            }
            else if (rPos == Vector3.zero && lPos != Vector3.zero)
            {
                selectedTipPos = lPos;
                isRightSelected = false;
            }

            if (selectedTipPos == Vector3.zero) return;

            Vector3 localP = _panelRectTransform.InverseTransformPoint(selectedTipPos);
            // Cursor range runs from 280 units in front of the panel, about 13 cm, to 80 behind
            // it, within 300 × 360 units of its centre.
            bool isWithinPanel = localP.z >= -280f && localP.z <= 80f && Mathf.Abs(localP.x) <= 300f && Mathf.Abs(localP.y) <= 360f;

            if (_fingerCursorRt != null && _fingerCursorImg != null)
            {
                if (isWithinPanel)
                {
                    if (!_fingerCursorRt.gameObject.activeSelf) _fingerCursorRt.gameObject.SetActive(true);
                    _fingerCursorRt.anchoredPosition = new Vector2(localP.x, localP.y);

                    // The cursor grows from 0.7 to 1.3 as the fingertip nears the plane over the
                    // last 240 units, and turns yellow within 12 units of it.
                    float dZ = 1f - Mathf.Clamp01(Mathf.Abs(localP.z) / 240f);
                    float cursorScale = Mathf.Lerp(0.7f, 1.3f, dZ);
                    _fingerCursorRt.localScale = new Vector3(cursorScale, cursorScale, 1f);

                    if (localP.z >= -12f)
                    {
                        _fingerCursorImg.color = new Color(1f, 0.88f, 0.25f, 0.98f);
                    }
                    else
                    {
                        _fingerCursorImg.color = new Color(0.28f, 0.85f, 1f, 0.35f + (0.55f * dZ));
                    }
                }
                else
                {
                    if (_fingerCursorRt.gameObject.activeSelf) _fingerCursorRt.gameObject.SetActive(false);
                }
            }

            for (int i = 0; i < _pokeButtons.Count; i++)
            {
                var btn = _pokeButtons[i];
                if (btn == null || btn.RootRt == null) continue;

                Vector3 localBtn = btn.RootRt.InverseTransformPoint(selectedTipPos);
                Rect r = btn.RootRt.rect;

                float pX = 7f;
                float pY = 7f;
                // The button's rect is widened by 7 units on each side, so touches near an edge
                // still register.
                bool inXY = localBtn.x >= r.xMin - pX && localBtn.x <= r.xMax + pX && localBtn.y >= r.yMin - pY && localBtn.y <= r.yMax + pY;

                // Hover spans from 150 units in front to 65 behind the button plane. A poke needs
                // the tip between 10 in front and 60 behind.
                bool hovering = inXY && (localBtn.z >= -150f && localBtn.z <= 65f);
                bool shouldPoke = inXY && (localBtn.z >= -10f && localBtn.z <= 60f);

                float targetDz = 0f;
                if (Time.unscaledTime < btn.PressAnimUntil)
                {
                    targetDz = 9f;
                }
                else if (hovering && localBtn.z > -45f)
                {
                    // The visual is pushed back up to 9 units as the tip approaches: at 45 units
                    // in front it is at 0, and at 4 units in front it reaches 9.
                    targetDz = Mathf.Clamp((localBtn.z + 45f) * 0.22f, 0f, 9f);
                }

                if (btn.VisualRt != null)
                {
                    btn.VisualRt.localPosition = new Vector3(0f, 0f, targetDz);
                }

                if (btn.BgImage != null)
                {
                    btn.BgImage.color = (shouldPoke || Time.unscaledTime < btn.PressAnimUntil) ? new Color(0.24f, 0.62f, 0.82f, 0.98f) : (hovering ? btn.HoverBgColor : btn.BaseBgColor);
                }
                if (btn.BorderOutline != null)
                {
                    btn.BorderOutline.effectColor = hovering ? new Color(0.95f, 0.95f, 0.95f, 1f) : btn.BaseBorderColor;
                }

                // Fires only on the frame the tip enters the poke zone, and only once the shared
                // 0.32 s cooldown has passed. WasPressedLastFrame is updated even when blocked, so
                // a finger held in place never repeats.
                if (shouldPoke && !btn.WasPressedLastFrame && Time.unscaledTime >= _pokeCooldownUntil)
                {
                    _pokeCooldownUntil = Time.unscaledTime + 0.32f;
                    btn.PressAnimUntil = Time.unscaledTime + 0.16f;
                    // The haptic pulse goes to the controller of the hand that poked, before the
                    // action runs.
                    TriggerControllerHaptic(isRightSelected ? Player.RightController : Player.LeftController);
                    btn.OnPoke?.Invoke();
                }

                btn.WasPressedLastFrame = shouldPoke;
            }
        }

        /// <summary>
        /// Sends a short pulse through the first controller method whose name contains Haptic,
        /// found once and cached. Methods with four or two parameters get fixed float arguments;
        /// other shapes do nothing, and any failure is swallowed.
        /// </summary>
        private static void TriggerControllerHaptic(object controller)
        {
            if (controller == null) return;
            try
            {
                if (_hapticMethod == null)
                {
                    Type cType = controller.GetType();
                    BindingFlags flags = BindingFlags.Public | BindingFlags.NonPublic | BindingFlags.Instance | BindingFlags.IgnoreCase;
                    foreach (var m in cType.GetMethods(flags))
                    {
                        if (m.Name.IndexOf("Haptic", StringComparison.OrdinalIgnoreCase) >= 0)
                        {
                            _hapticMethod = m;
                            break;
                        }
                    }
                }

                if (_hapticMethod != null)
                {
                    ParameterInfo[] ps = _hapticMethod.GetParameters();
                    if (ps.Length == 4)
                        _hapticMethod.Invoke(controller, new object[] { 0.0f, 0.06f, 160f, 0.65f });
                    else if (ps.Length == 2)
                        _hapticMethod.Invoke(controller, new object[] { 0.65f, 0.06f });
                }
            }
            catch { }
        }

        /// <summary>
        /// A controller counts as pressed if the primary button is down or held, or its index curl
        /// or trigger value exceeds 0.78. The members are looked up once, from the first controller
        /// passed in.
        /// </summary>
        private static bool IsControllerTriggerPressed(object controller)
        {
            if (controller == null) return false;

            if (!_controllerReflectionCached)
            {
                _controllerReflectionCached = true;
                Type cType = controller.GetType();
                BindingFlags flags = BindingFlags.Public | BindingFlags.NonPublic | BindingFlags.Instance | BindingFlags.IgnoreCase;

                _primaryBtnDownMethod = cType.GetMethod("GetPrimaryInteractionButtonDown", flags, null, Type.EmptyTypes, null);
                _primaryBtnMethod = cType.GetMethod("GetPrimaryInteractionButton", flags, null, Type.EmptyTypes, null);
                _indexCurlMethod = cType.GetMethod("GetIndexCurl", flags, null, Type.EmptyTypes, null);
                _indexTriggerProp = cType.GetProperty("indexTrigger", flags);
            }

            try
            {
                // Checks stop at the first true result. An exception in one check skips the
                // remaining ones and returns false.
                if (_primaryBtnDownMethod != null && (bool)_primaryBtnDownMethod.Invoke(controller, null)) return true;
                if (_primaryBtnMethod != null && (bool)_primaryBtnMethod.Invoke(controller, null)) return true;
                if (_indexCurlMethod != null && (float)_indexCurlMethod.Invoke(controller, null) > 0.78f) return true;
                if (_indexTriggerProp != null && (float)_indexTriggerProp.GetValue(controller) > 0.78f) return true;
            }
            catch { }
            return false;
        }

        private static bool IsAnyTriggerPressed()
        {
            return IsControllerTriggerPressed(Player.LeftController) || IsControllerTriggerPressed(Player.RightController);
        }

        /// <summary>
        /// Finds the active text component whose text contains BODY HP. It is targeted when either
        /// hand is within 13.5 cm of it, or when any parameterless PageItem-typed property of the
        /// radial's PageView holds an item named BODY HP. The label turns yellow while targeted and
        /// white otherwise.
        /// </summary>
        private static bool CheckRadialBodySectorTargeted(Transform activeRadial)
        {
            if (activeRadial == null) return false;

            try
            {
                Transform bodyLabelTr = null;
                Component bodyLabelComp = null;

                // Only active components are searched, so hidden labels never match.
                Component[] activeComps = activeRadial.GetComponentsInChildren<Component>(false);
                for (int i = 0; i < activeComps.Length; i++)
                {
                    Component comp = activeComps[i];
                    if (comp == null) continue;

                    string text = ReadComponentText(comp);
                    if (!string.IsNullOrEmpty(text) && text.IndexOf("BODY HP", StringComparison.OrdinalIgnoreCase) >= 0)
                    {
                        bodyLabelTr = comp.transform;
                        bodyLabelComp = comp;
                        break;
                    }
                }

                if (bodyLabelTr == null) return false;

                Transform leftHand = Player.LeftHand != null ? Player.LeftHand.transform : null;
                Transform rightHand = Player.RightHand != null ? Player.RightHand.transform : null;
                float minDist = float.MaxValue;
                if (leftHand != null) minDist = Mathf.Min(minDist, Vector3.Distance(leftHand.position, bodyLabelTr.position));
                if (rightHand != null) minDist = Mathf.Min(minDist, Vector3.Distance(rightHand.position, bodyLabelTr.position));

                bool touching = minDist < 0.135f;
                if (!touching && _pageViewType != null && _pageItemType != null)
                {
                    Component pv = CastToFoundType(activeRadial.GetComponent(Il2CppType.From(_pageViewType)), _pageViewType);
                    if (pv != null)
                    {
                        BindingFlags pvF = BindingFlags.Public | BindingFlags.NonPublic | BindingFlags.Instance | BindingFlags.IgnoreCase;
                        PropertyInfo[] props = _pageViewType.GetProperties(pvF);
                        for (int i = 0; i < props.Length; i++)
                        {
                            // Indexed properties are skipped, because GetValue without an index
                            // would fail on them.
                            if (props[i].PropertyType == _pageItemType && props[i].GetIndexParameters().Length == 0)
                            {
                                object pi = props[i].GetValue(pv);
                                if (pi != null)
                                {
                                    string n = ReadPageItemName(pi);
                                    if (n.IndexOf("BODY HP", StringComparison.OrdinalIgnoreCase) >= 0)
                                    {
                                        touching = true;
                                        break;
                                    }
                                }
                            }
                        }
                    }
                }

                if (bodyLabelComp != null)
                {
                    SetComponentColor(bodyLabelComp, touching ? new Color(1f, 0.82f, 0.2f, 1f) : Color.white);
                }

                return touching;
            }
            catch { return false; }
        }

        /// <summary>
        /// Returns text only for components whose game-side type name contains Text, read through a
        /// public text property. Otherwise it returns null.
        /// </summary>
        private static string ReadComponentText(Component comp)
        {
            if (comp == null) return null;
            if (comp.GetIl2CppType().Name.IndexOf("Text", StringComparison.OrdinalIgnoreCase) < 0) return null;

            try
            {
                PropertyInfo pText = comp.GetType().GetProperty("text", BindingFlags.Public | BindingFlags.Instance | BindingFlags.IgnoreCase);
                if (pText != null && pText.CanRead) return pText.GetValue(comp) as string;
            }
            catch { }
            return null;
        }

        /// <summary>
        /// Sets a writable Color-typed color property by reflection and leaves components without
        /// one unchanged.
        /// </summary>
        private static void SetComponentColor(Component comp, Color color)
        {
            if (comp == null) return;
            try
            {
                PropertyInfo pColor = comp.GetType().GetProperty("color", BindingFlags.Public | BindingFlags.Instance | BindingFlags.IgnoreCase);
                if (pColor != null && pColor.CanWrite && pColor.PropertyType == typeof(Color))
                    pColor.SetValue(comp, color);
            }
            catch { }
        }

        /// <summary>
        /// Finds the local player's open radial menu view. The popup must be active in the
        /// hierarchy under the rig's root; its radialPageView member is used when active, else the
        /// first active PageView under the popup. Returns null when none is showing.
        /// </summary>
        private static Transform FindLocalRadialPageViewTransform(RigManager rig)
        {
            if (rig == null || _popUpMenuType == null) return null;
            try
            {
                Transform rigRoot = rig.transform.root;
                if (rigRoot == null) return null;

                Component popupComp = CastToFoundType(rigRoot.GetComponentInChildren(Il2CppType.From(_popUpMenuType), true), _popUpMenuType);
                if (popupComp == null || !popupComp.gameObject.activeInHierarchy) return null;

                Component radialPv = null;
                if (_radialPageViewProp != null) radialPv = _radialPageViewProp.GetValue(popupComp) as Component;
                else if (_radialPageViewField != null) radialPv = _radialPageViewField.GetValue(popupComp) as Component;

                if (radialPv != null && radialPv.gameObject.activeInHierarchy) return radialPv.transform;

                if (_pageViewType != null)
                {
                    Component fallback = popupComp.GetComponentInChildren(Il2CppType.From(_pageViewType), false);
                    if (fallback != null && fallback.gameObject.activeInHierarchy) return fallback.transform;
                }
            }
            catch { }
            return null;
        }

        /// <summary>
        /// Rebuilds the wrist canvas only when it or its panel is missing, destroying any leftover
        /// canvas first. The button and mosaic lists are cleared before building, so they hold only
        /// the new objects.
        /// </summary>
        private static void EnsureBodyHudBuilt()
        {
            if (_bodyHudCanvasGo != null && _bodyHudPanelGo != null) return;
            if (_bodyHudCanvasGo != null)
            {
                UnityEngine.Object.Destroy(_bodyHudCanvasGo);
                _bodyHudCanvasGo = null;
            }

            _pokeButtons.Clear();
            for (int i = 0; i < 7; i++) _zoneMosaicBlocks[i].Clear();

            _bodyHudCanvasGo = new GameObject("LimbsPlus_WristHubHud");
            // The scale is set here and again by UpdateWristAnchorPose every frame.
            _bodyHudCanvasGo.transform.localScale = new Vector3(0.00046f, 0.00046f, 0.00046f);

            Canvas cvs = _bodyHudCanvasGo.AddComponent<Canvas>();
            cvs.renderMode = RenderMode.WorldSpace;
            cvs.sortingOrder = 520;
            // A GraphicRaycaster is attached, but button presses come from fingertip positions in
            // ProcessIndexFingerPoke.
            _bodyHudCanvasGo.AddComponent<GraphicRaycaster>();

            RectTransform wrt = _bodyHudCanvasGo.GetComponent<RectTransform>();
            // The canvas is 540 × 670 units, and the panel inside it is 530 × 660, centred.
            wrt.sizeDelta = new Vector2(540f, 670f);

            BuildXRayMosaicPanel(_bodyHudCanvasGo.transform);
        }

        /// <summary>
        /// Lays out the panel in canvas units around its centre. The status row is at y 306,
        /// followed by the mosaic figure and the zone cards, then the energy and health bars at
        /// −184 and −200, the four item buttons at −242 and CLOSE at −296. Right-side zones sit on
        /// the viewer's left, as on a figure facing the viewer. Later siblings draw on top, so the
        /// finger cursor is created last.
        /// </summary>
        private static void BuildXRayMosaicPanel(Transform parent)
        {
            // Main flat panel canvas background
            _bodyHudPanelGo = new GameObject("LimbsPlusXRayPanel");
            _bodyHudPanelGo.transform.SetParent(parent, false);
            _panelRectTransform = _bodyHudPanelGo.AddComponent<RectTransform>();
            _panelRectTransform.anchoredPosition = Vector2.zero;
            _panelRectTransform.sizeDelta = new Vector2(530f, 660f);

            Image panelBg = _bodyHudPanelGo.AddComponent<Image>();
            panelBg.sprite = _solidWhiteSprite;
            panelBg.color = new Color(0.025f, 0.028f, 0.032f, 0.94f);

            var borderOutline = _bodyHudPanelGo.AddComponent<Outline>();
            borderOutline.effectColor = new Color(0.24f, 0.26f, 0.28f, 0.85f);
            borderOutline.effectDistance = new Vector2(1.5f, -1.5f);

            // ---------- Top Status Row ----------
            _totalHpText = CreateUiText(_bodyHudPanelGo.transform, "TotalHp", "440 / 440 HP", 16, TextAnchor.MiddleLeft, new Color(0.18f, 0.82f, 0.14f, 1f));
            _totalHpText.rectTransform.anchoredPosition = new Vector2(-150f, 306f);
            _totalHpText.rectTransform.sizeDelta = new Vector2(190f, 24f);

            _statusBannerText = CreateUiText(_bodyHudPanelGo.transform, "StatusBanner", "STABLE", 12, TextAnchor.MiddleCenter, new Color(0.72f, 0.76f, 0.8f, 1f));
            _statusBannerText.rectTransform.anchoredPosition = new Vector2(0f, 306f);
            _statusBannerText.rectTransform.sizeDelta = new Vector2(160f, 24f);

            _energyValueText = CreateUiText(_bodyHudPanelGo.transform, "EnergyText", "100 / 100 EN", 16, TextAnchor.MiddleRight, new Color(0.24f, 0.64f, 0.88f, 1f));
            _energyValueText.rectTransform.anchoredPosition = new Vector2(150f, 306f);
            _energyValueText.rectTransform.sizeDelta = new Vector2(190f, 24f);

            // ---------- Central Mosaic Silhouette ----------
            BuildTarkovSoldierMosaic(_bodyHudPanelGo.transform);

            // ---------- Limb Cards & Bars ----------
            // Head
            CreateBeveledLimbCard(_bodyHudPanelGo.transform, BodyZone.Head, new Vector2(146f, 224f));
            // Thorax
            CreateBeveledLimbCard(_bodyHudPanelGo.transform, BodyZone.Thorax, new Vector2(-10f, 134f));
            // Stomach
            CreateBeveledLimbCard(_bodyHudPanelGo.transform, BodyZone.Stomach, new Vector2(-10f, 34f));
            // Right Arm
            CreateBeveledLimbCard(_bodyHudPanelGo.transform, BodyZone.RightArm, new Vector2(-174f, 44f));
            // Left Arm
            CreateBeveledLimbCard(_bodyHudPanelGo.transform, BodyZone.LeftArm, new Vector2(174f, 44f));
            // Right Leg
            CreateBeveledLimbCard(_bodyHudPanelGo.transform, BodyZone.RightLeg, new Vector2(-128f, -112f));
            // Left Leg
            CreateBeveledLimbCard(_bodyHudPanelGo.transform, BodyZone.LeftLeg, new Vector2(138f, -112f));

            // ---------- Status Bars Row (Subtle Horizontal Bars above buttons) ----------
            _energyBarFill = CreateStatusBar(_bodyHudPanelGo.transform, "EnergyBar", new Vector2(0f, -184f), new Vector2(450f, 11f), new Color(0.22f, 0.54f, 0.72f, 1f));
            // Both bars span 450 units, and the health bar sits just below the energy bar.
            _healthBarFill = CreateStatusBar(_bodyHudPanelGo.transform, "HealthBar", new Vector2(0f, -200f), new Vector2(450f, 11f), new Color(0.14f, 0.68f, 0.12f, 1f));

            // ---------- Poke Buttons ----------
            CreatePokeButton(_bodyHudPanelGo.transform, "BANDAGE", "BANDAGE", new Vector2(-189f, -242f), new Vector2(118f, 42f), new Color(0.11f, 0.13f, 0.16f, 0.96f), new Color(0.2f, 0.26f, 0.32f, 0.98f), new Color(0.55f, 0.62f, 0.68f, 0.85f), 12, () => HealFirstLightBleed());
            // Buttons are 118 units wide at x ±63 and ±189, which leaves 8-unit gaps and ends 17
            // units inside the panel edge. Each action routes through the same item methods as the
            // menu.
            CreatePokeButton(_bodyHudPanelGo.transform, "TOURNIQUET", "TOURNIQ.", new Vector2(-63f, -242f), new Vector2(118f, 42f), new Color(0.18f, 0.1f, 0.11f, 0.96f), new Color(0.32f, 0.16f, 0.18f, 0.98f), new Color(0.85f, 0.28f, 0.28f, 0.9f), 12, () => HealFirstArterialBleed());
            CreatePokeButton(_bodyHudPanelGo.transform, "SPLINT", "SPLINT", new Vector2(63f, -242f), new Vector2(118f, 42f), new Color(0.1f, 0.16f, 0.13f, 0.96f), new Color(0.18f, 0.3f, 0.22f, 0.98f), new Color(0.22f, 0.78f, 0.2f, 0.9f), 12, () => HealAllFractures());
            CreatePokeButton(_bodyHudPanelGo.transform, "PAINKILL", "PAINKILL", new Vector2(189f, -242f), new Vector2(118f, 42f), new Color(0.09f, 0.15f, 0.21f, 0.96f), new Color(0.16f, 0.28f, 0.38f, 0.98f), new Color(0.28f, 0.72f, 0.95f, 0.9f), 12, () => UsePainkiller());

            // CLOSE calls SetBodyHudOpen(false) directly, so the panel can be hidden from inside
            // the poke loop.
            CreatePokeButton(_bodyHudPanelGo.transform, "CLOSE", "CLOSE", new Vector2(0f, -296f), new Vector2(210f, 44f), new Color(0.12f, 0.14f, 0.17f, 0.96f), new Color(0.22f, 0.26f, 0.32f, 0.98f), new Color(0.55f, 0.62f, 0.68f, 0.85f), 16, () => SetBodyHudOpen(false));

            // ---------- Cursor Indicator ----------
            GameObject fc = new GameObject("FingerCursorDot");
            fc.transform.SetParent(_bodyHudPanelGo.transform, false);
            _fingerCursorRt = fc.AddComponent<RectTransform>();
            _fingerCursorRt.sizeDelta = new Vector2(12f, 12f);
            // A 45° rotation turns the square dot into a diamond.
            _fingerCursorRt.localRotation = Quaternion.Euler(0f, 0f, 45f);
            _fingerCursorImg = fc.AddComponent<Image>();
            _fingerCursorImg.sprite = _solidWhiteSprite;
            _fingerCursorImg.color = new Color(0.28f, 0.85f, 1f, 0.85f);
            _fingerCursorImg.raycastTarget = false;
            // The cursor stays hidden until a fingertip comes within the panel's cursor range.
            fc.SetActive(false);
        }

        // Draws the pixel-block body figure, one block list per zone
        private static void BuildTarkovSoldierMosaic(Transform parent)
        {
            GameObject mosaicGo = new GameObject("TarkovSoldierMosaic");
            mosaicGo.transform.SetParent(parent, false);
            RectTransform mosaicRt = mosaicGo.AddComponent<RectTransform>();
            mosaicRt.anchoredPosition = new Vector2(-10f, 64f);
            mosaicRt.sizeDelta = new Vector2(316.8f, 422.4f); // 6.6f per block x 48 wide, 6.6f per block x 64 high

            int[,] zoneMap = new int[64, 48];
            int[,] layerMap = new int[64, 48];

            // Base silhouette
            FillRect(22, 60, 28, 61, BodyZone.Head, 1, ref zoneMap, ref layerMap);
            FillRect(21, 58, 29, 59, BodyZone.Head, 1, ref zoneMap, ref layerMap);
            FillRect(20, 56, 30, 57, BodyZone.Head, 1, ref zoneMap, ref layerMap);
            FillRect(21, 51, 29, 55, BodyZone.Head, 1, ref zoneMap, ref layerMap);
            FillRect(22, 49, 28, 50, BodyZone.Head, 1, ref zoneMap, ref layerMap);
            FillRect(23, 46, 27, 48, BodyZone.Head, 1, ref zoneMap, ref layerMap);
            FillRect(18, 44, 32, 45, BodyZone.Thorax, 1, ref zoneMap, ref layerMap);
            FillRect(17, 37, 33, 43, BodyZone.Thorax, 1, ref zoneMap, ref layerMap);
            FillRect(18, 36, 32, 36, BodyZone.Thorax, 1, ref zoneMap, ref layerMap);
            FillRect(19, 32, 31, 35, BodyZone.Stomach, 1, ref zoneMap, ref layerMap);
            FillRect(18, 28, 32, 31, BodyZone.Stomach, 1, ref zoneMap, ref layerMap);
            FillRect(14, 35, 17, 44, BodyZone.RightArm, 1, ref zoneMap, ref layerMap);
            FillRect(15, 32, 21, 35, BodyZone.RightArm, 1, ref zoneMap, ref layerMap);
            FillRect(33, 35, 36, 44, BodyZone.LeftArm, 1, ref zoneMap, ref layerMap);
            FillRect(33, 25, 36, 34, BodyZone.LeftArm, 1, ref zoneMap, ref layerMap);
            FillRect(18, 17, 23, 27, BodyZone.RightLeg, 1, ref zoneMap, ref layerMap);
            FillRect(18, 5, 22, 16, BodyZone.RightLeg, 1, ref zoneMap, ref layerMap);
            FillRect(16, 2, 22, 4, BodyZone.RightLeg, 1, ref zoneMap, ref layerMap);
            FillRect(27, 17, 32, 27, BodyZone.LeftLeg, 1, ref zoneMap, ref layerMap);
            FillRect(28, 5, 32, 16, BodyZone.LeftLeg, 1, ref zoneMap, ref layerMap);
            FillRect(28, 2, 34, 4, BodyZone.LeftLeg, 1, ref zoneMap, ref layerMap);

            // Head detail planes
            FillRect(22, 52, 28, 56, BodyZone.Head, 4, ref zoneMap, ref layerMap);
            FillRect(23, 57, 27, 57, BodyZone.Head, 3, ref zoneMap, ref layerMap);
            FillRect(23, 49, 27, 51, BodyZone.Head, 3, ref zoneMap, ref layerMap);
            FillRect(23, 53, 24, 54, BodyZone.Head, 5, ref zoneMap, ref layerMap); // Left eye
            FillRect(26, 53, 27, 54, BodyZone.Head, 5, ref zoneMap, ref layerMap); // Right eye
            FillPixel(25, 51, BodyZone.Head, 5, ref zoneMap, ref layerMap); // Nose center
            FillPixel(24, 49, BodyZone.Head, 5, ref zoneMap, ref layerMap);
            FillPixel(26, 49, BodyZone.Head, 5, ref zoneMap, ref layerMap);
            FillRect(25, 46, 25, 48, BodyZone.Head, 4, ref zoneMap, ref layerMap); // Neck highlight

            // Chest/Thorax detail planes
            FillRect(19, 45, 24, 45, BodyZone.Thorax, 4, ref zoneMap, ref layerMap);
            FillRect(26, 45, 31, 45, BodyZone.Thorax, 4, ref zoneMap, ref layerMap);
            FillRect(17, 43, 18, 44, BodyZone.Thorax, 3, ref zoneMap, ref layerMap);
            FillRect(32, 43, 33, 44, BodyZone.Thorax, 3, ref zoneMap, ref layerMap);
            FillRect(20, 43, 30, 43, BodyZone.Thorax, 4, ref zoneMap, ref layerMap);
            FillRect(21, 42, 29, 42, BodyZone.Thorax, 5, ref zoneMap, ref layerMap);
            FillRect(20, 41, 30, 41, BodyZone.Thorax, 4, ref zoneMap, ref layerMap);
            FillRect(21, 40, 29, 40, BodyZone.Thorax, 5, ref zoneMap, ref layerMap);
            FillRect(20, 39, 30, 39, BodyZone.Thorax, 4, ref zoneMap, ref layerMap);
            FillRect(21, 38, 29, 38, BodyZone.Thorax, 5, ref zoneMap, ref layerMap);
            FillRect(21, 37, 29, 37, BodyZone.Thorax, 4, ref zoneMap, ref layerMap);
            FillRect(25, 36, 25, 45, BodyZone.Thorax, 4, ref zoneMap, ref layerMap); // Sternum highlight

            // Stomach/Abdomen detail planes
            FillRect(25, 31, 25, 35, BodyZone.Stomach, 4, ref zoneMap, ref layerMap);
            FillRect(20, 29, 30, 30, BodyZone.Stomach, 4, ref zoneMap, ref layerMap);
            FillRect(21, 28, 29, 28, BodyZone.Stomach, 3, ref zoneMap, ref layerMap);
            FillPixel(22, 29, BodyZone.Stomach, 5, ref zoneMap, ref layerMap);
            FillPixel(28, 29, BodyZone.Stomach, 5, ref zoneMap, ref layerMap);

            // Right Arm detail planes
            FillRect(15, 36, 16, 43, BodyZone.RightArm, 4, ref zoneMap, ref layerMap);
            FillRect(15, 34, 16, 35, BodyZone.RightArm, 3, ref zoneMap, ref layerMap);
            FillRect(16, 32, 20, 33, BodyZone.RightArm, 4, ref zoneMap, ref layerMap);

            // Left Arm detail planes
            FillRect(34, 36, 35, 43, BodyZone.LeftArm, 4, ref zoneMap, ref layerMap);
            FillRect(34, 28, 35, 34, BodyZone.LeftArm, 4, ref zoneMap, ref layerMap);
            FillRect(34, 25, 35, 27, BodyZone.LeftArm, 3, ref zoneMap, ref layerMap);

            // Right Leg detail planes
            FillRect(20, 17, 21, 26, BodyZone.RightLeg, 4, ref zoneMap, ref layerMap);
            FillRect(19, 15, 21, 16, BodyZone.RightLeg, 3, ref zoneMap, ref layerMap); // Knee
            FillRect(19, 5, 20, 14, BodyZone.RightLeg, 4, ref zoneMap, ref layerMap);
            FillRect(17, 2, 21, 3, BodyZone.RightLeg, 4, ref zoneMap, ref layerMap);

            // Left Leg detail planes
            FillRect(29, 17, 30, 26, BodyZone.LeftLeg, 4, ref zoneMap, ref layerMap);
            FillRect(29, 15, 31, 16, BodyZone.LeftLeg, 3, ref zoneMap, ref layerMap); // Knee
            FillRect(30, 5, 31, 14, BodyZone.LeftLeg, 4, ref zoneMap, ref layerMap);
            FillRect(29, 2, 33, 3, BodyZone.LeftLeg, 4, ref zoneMap, ref layerMap);

            // Right arm guard pose
            FillLine(21, 35, 25, 36, BodyZone.RightArm, 6, true, ref zoneMap, ref layerMap);
            FillRect(13, 32, 20, 34, BodyZone.RightArm, 6, ref zoneMap, ref layerMap);
            FillRect(14, 34, 19, 34, BodyZone.RightArm, 7, ref zoneMap, ref layerMap);
            FillRect(19, 30, 20, 31, BodyZone.RightArm, 6, ref zoneMap, ref layerMap);
            FillRect(15, 28, 17, 31, BodyZone.RightArm, 6, ref zoneMap, ref layerMap);
            FillRect(7, 32, 12, 33, BodyZone.RightArm, 6, ref zoneMap, ref layerMap);
            FillRect(8, 33, 12, 33, BodyZone.RightArm, 7, ref zoneMap, ref layerMap);
            FillRect(2, 33, 6, 33, BodyZone.RightArm, 7, ref zoneMap, ref layerMap);
            FillPixel(3, 34, BodyZone.RightArm, 7, ref zoneMap, ref layerMap);

            // The outline pass reads the original layerMap and writes to a clone, so new outline
            // cells do not affect their neighbours' tests. Only base-layer cells next to an empty
            // cell become layer 2; cells that border another zone stay unchanged.
            int[,] outlinedLayerMap = (int[,])layerMap.Clone();
            // Border rows and columns are never filled, so the neighbour checks stay inside the
            // array.
            for (int y = 1; y < 63; y++)
            {
                for (int x = 1; x < 47; x++)
                {
                    int z = zoneMap[y, x];
                    if (z == 0) continue;
                    int l = layerMap[y, x];
                    if (l == 1)
                    {
                        bool exterior = (zoneMap[y - 1, x] == 0 || zoneMap[y + 1, x] == 0 || zoneMap[y, x - 1] == 0 || zoneMap[y, x + 1] == 0);
                        if (exterior) outlinedLayerMap[y, x] = 2;
                    }
                }
            }

            // The start of −158.4, −211.2 is half the grid in each direction, which centres the
            // grid on the figure's rect.
            float startX = -24f * 6.6f;
            float startY = -32f * 6.6f;

            for (int y = 0; y < 64; y++)
            {
                int x = 0;
                while (x < 48)
                {
                    int z = zoneMap[y, x];
                    int l = outlinedLayerMap[y, x];
                    if (z == 0 || l == 0)
                    {
                        x++;
                        continue;
                    }

                    int w = 1;
                    // Run-length merge: a row of 11 equal cells becomes one block 72.75 units wide
                    // instead of 11 Images.
                    while (x + w < 48 && zoneMap[y, x + w] == z && outlinedLayerMap[y, x + w] == l)
                    {
                        w++;
                    }

                    GameObject pxBlock = new GameObject("Px");
                    pxBlock.transform.SetParent(mosaicGo.transform, false);

                    RectTransform pxRt = pxBlock.AddComponent<RectTransform>();
                    pxRt.anchorMin = new Vector2(0.5f, 0.5f);
                    pxRt.anchorMax = new Vector2(0.5f, 0.5f);
                    pxRt.pivot = new Vector2(0f, 0f);
                    pxRt.anchoredPosition = new Vector2(startX + (x * 6.6f), startY + (y * 6.6f));
                    // Each block overlaps its neighbours by 0.15 units, which hides the seams
                    // between them.
                    pxRt.sizeDelta = new Vector2((w * 6.6f) + 0.15f, 6.75f);

                    Image pxImg = pxBlock.AddComponent<Image>();
                    pxImg.sprite = _solidWhiteSprite;
                    pxImg.raycastTarget = false;

                    // zoneMap holds zone + 1, so subtracting 1 gives the zone index for the block
                    // list.
                    int tIdx = z - 1;
                    _zoneMosaicBlocks[tIdx].Add(new MosaicBlock { Img = pxImg, Layer = l });
                    x += w;
                }
            }
        }

        // ==================== Beveled Minimal Limb Cards & Overlap Bars ====================
        private static void CreateBeveledLimbCard(Transform parent, BodyZone zone, Vector2 anchoredPos)
        {
            int i = (int)zone;
            GameObject cardGo = new GameObject("LimbCard_" + ZoneLabels[i]);
            cardGo.transform.SetParent(parent, false);
            RectTransform cardRt = cardGo.AddComponent<RectTransform>();
            cardRt.anchoredPosition = anchoredPos;
            cardRt.sizeDelta = new Vector2(150f, 46f);

            // Header & Title
            GameObject hdrGo = new GameObject("Header");
            hdrGo.transform.SetParent(cardGo.transform, false);
            RectTransform hdrRt = hdrGo.AddComponent<RectTransform>();
            hdrRt.anchoredPosition = new Vector2(0f, 11f);
            hdrRt.sizeDelta = new Vector2(150f, 22f);

            Color hdrColor = new Color(0.11f, 0.12f, 0.13f, 0.88f);
            // Three stacked rects form the stepped corner: the main block covers the lower 16
            // units, then a 3-unit strip inset 4 from the right, then a top strip inset 8.
            var main = CreateSolidOverlayRect(hdrGo.transform, "HdrMain", Vector2.zero, Vector2.one, Vector2.zero, new Vector2(0f, -6f));
            main.color = hdrColor;
            var top1 = CreateSolidOverlayRect(hdrGo.transform, "HdrTop1", Vector2.zero, Vector2.one, new Vector2(0f, 16f), new Vector2(-4f, -3f));
            top1.color = hdrColor;
            var top2 = CreateSolidOverlayRect(hdrGo.transform, "HdrTop2", Vector2.zero, Vector2.one, new Vector2(0f, 19f), new Vector2(-8f, 0f));
            top2.color = hdrColor;

            Text titleTxt = CreateUiText(hdrGo.transform, "Title", ZoneLabels[i], 12, TextAnchor.MiddleLeft, new Color(0.92f, 0.93f, 0.94f, 1f));
            titleTxt.rectTransform.anchoredPosition = new Vector2(4f, 0f);
            titleTxt.rectTransform.sizeDelta = new Vector2(136f, 20f);

            // Horizontal HP Bar
            GameObject barBgGo = new GameObject("HpBarBg");
            barBgGo.transform.SetParent(cardGo.transform, false);
            RectTransform barBgRt = barBgGo.AddComponent<RectTransform>();
            barBgRt.anchoredPosition = new Vector2(0f, -6f);
            barBgRt.sizeDelta = new Vector2(150f, 15f);

            Image barBgImg = barBgGo.AddComponent<Image>();
            barBgImg.sprite = _solidWhiteSprite;
            barBgImg.color = new Color(0.03f, 0.04f, 0.03f, 0.92f);
            barBgImg.raycastTarget = false;

            var barBorder = barBgGo.AddComponent<Outline>();
            barBorder.effectColor = new Color(0.08f, 0.34f, 0.08f, 0.95f);
            barBorder.effectDistance = new Vector2(1f, -1f);

            GameObject barFillGo = new GameObject("HpBarFill");
            barFillGo.transform.SetParent(barBgGo.transform, false);
            RectTransform barFillRt = barFillGo.AddComponent<RectTransform>();
            barFillRt.anchorMin = Vector2.zero;
            barFillRt.anchorMax = Vector2.one;
            // A left pivot lets the refresh shrink the fill toward the left edge by scaling x.
            barFillRt.pivot = new Vector2(0f, 0.5f);
            barFillRt.offsetMin = new Vector2(1.5f, 1.5f);
            barFillRt.offsetMax = new Vector2(-1.5f, -1.5f);

            Image barFillImg = barFillGo.AddComponent<Image>();
            barFillImg.sprite = _solidWhiteSprite;
            barFillImg.color = new Color(0.1f, 0.72f, 0.08f, 1f);
            barFillImg.raycastTarget = false;
            _zoneBarFills[i] = barFillImg;

            // The text starts at max/max, and the refresh replaces it each frame.
            Text hpTxt = CreateUiText(barBgGo.transform, "HpValue", string.Format("{0:F0}/{1:F0}", MaxZoneHp[i], MaxZoneHp[i]), 12, TextAnchor.MiddleCenter, new Color(0.95f, 0.98f, 0.95f, 1f));
            StretchRect(hpTxt.rectTransform, Vector2.zero, Vector2.zero);
            _zoneHpTexts[i] = hpTxt;

            // Status Injury Icon Row (Sits under the HP bar)
            GameObject iconRow = new GameObject("InjuryList");
            iconRow.transform.SetParent(cardGo.transform, false);
            RectTransform iconRowRt = iconRow.AddComponent<RectTransform>();
            iconRowRt.anchoredPosition = new Vector2(0f, -24f);
            iconRowRt.sizeDelta = new Vector2(150f, 18f);
            
            // The layout centres only the active badges, so the visible ones close ranks as
            // injuries come and go.
            HorizontalLayoutGroup hlg = iconRow.AddComponent<HorizontalLayoutGroup>();
            hlg.spacing = 4f;
            hlg.childAlignment = TextAnchor.MiddleCenter;
            hlg.childForceExpandWidth = false;
            hlg.childForceExpandHeight = false;

            _zoneBlackedIcons[i] = CreateMiniInjuryBadge(iconRow.transform, "BLK", new Color(0.24f, 0.04f, 0.05f, 0.98f));
            _zoneLightBleedIcons[i] = CreateMiniInjuryBadge(iconRow.transform, "BLD", new Color(0.88f, 0.2f, 0.16f, 0.96f));
            _zoneArterialIcons[i] = CreateMiniInjuryBadge(iconRow.transform, "ART", new Color(0.68f, 0.05f, 0.12f, 0.98f));
            _zoneFractureIcons[i] = CreateMiniInjuryBadge(iconRow.transform, "BRK", new Color(0.86f, 0.62f, 0.12f, 0.96f));

            if (zone == BodyZone.Head)
            {
                // Only the head card gets the stun badge, which is stored in a single field.
                _headContusionIcon = CreateMiniInjuryBadge(iconRow.transform, "STN", new Color(0.92f, 0.45f, 0.1f, 0.96f));
            }
        }

        /// <summary>
        /// Creates a 34 × 16 badge with a centred code, hidden at first.
        /// </summary>
        private static GameObject CreateMiniInjuryBadge(Transform parent, string code, Color bgColor)
        {
            GameObject badgeGo = new GameObject("Badge_" + code);
            badgeGo.transform.SetParent(parent, false);
            LayoutElement le = badgeGo.AddComponent<LayoutElement>();
            le.preferredWidth = 34f;
            le.preferredHeight = 16f;

            Image bgImg = badgeGo.AddComponent<Image>();
            bgImg.sprite = _solidWhiteSprite;
            bgImg.color = bgColor;
            bgImg.raycastTarget = false;

            Text t = CreateUiText(badgeGo.transform, "Txt", code, 10, TextAnchor.MiddleCenter, Color.white);
            StretchRect(t.rectTransform, Vector2.zero, Vector2.zero);
            badgeGo.SetActive(false);
            return badgeGo;
        }

        /// <summary>
        /// Builds a background with a border and a left-pivoted fill inset 1.5 units. It returns
        /// the fill so callers can scale and tint it.
        /// </summary>
        private static Image CreateStatusBar(Transform parent, string name, Vector2 pos, Vector2 size, Color fillColor)
        {
            GameObject bgGo = new GameObject(name + "_Bg");
            bgGo.transform.SetParent(parent, false);
            RectTransform rt = bgGo.AddComponent<RectTransform>();
            rt.anchoredPosition = pos;
            rt.sizeDelta = size;

            Image img = bgGo.AddComponent<Image>();
            img.sprite = _solidWhiteSprite;
            img.color = new Color(0.05f, 0.06f, 0.07f, 0.96f);
            img.raycastTarget = false;

            Outline ol = bgGo.AddComponent<Outline>();
            ol.effectColor = new Color(0.32f, 0.35f, 0.38f, 0.9f);
            ol.effectDistance = new Vector2(1f, -1f);

            GameObject fillGo = new GameObject(name + "_Fill");
            fillGo.transform.SetParent(bgGo.transform, false);
            RectTransform fillRt = fillGo.AddComponent<RectTransform>();
            fillRt.anchorMin = Vector2.zero;
            fillRt.anchorMax = Vector2.one;
            fillRt.pivot = new Vector2(0f, 0.5f);
            fillRt.offsetMin = new Vector2(1.5f, 1.5f);
            fillRt.offsetMax = new Vector2(-1.5f, -1.5f);

            Image fillImg = fillGo.AddComponent<Image>();
            fillImg.sprite = _solidWhiteSprite;
            fillImg.color = fillColor;
            fillImg.raycastTarget = false;
            return fillImg;
        }

        /// <summary>
        /// Builds a fixed root rect for hit testing and a Visual child holding the background,
        /// border and label, which moves along z when pressed. The entry is registered for the poke
        /// loop and the refresh.
        /// </summary>
        private static void CreatePokeButton(Transform parent, string id, string label, Vector2 anchoredPos, Vector2 size, Color baseBg, Color hoverBg, Color borderColor, int fontSize, Action onPoke)
        {
            GameObject btnGo = new GameObject("PokeBtn_" + id);
            btnGo.transform.SetParent(parent, false);
            RectTransform btnRt = btnGo.AddComponent<RectTransform>();
            btnRt.anchoredPosition = anchoredPos;
            btnRt.sizeDelta = size;

            GameObject visualGo = new GameObject("Visual");
            visualGo.transform.SetParent(btnGo.transform, false);
            RectTransform vRt = visualGo.AddComponent<RectTransform>();
            StretchRect(vRt, Vector2.zero, Vector2.zero);

            Image img = visualGo.AddComponent<Image>();
            img.sprite = _solidWhiteSprite;
            img.color = baseBg;

            Outline outline = visualGo.AddComponent<Outline>();
            outline.effectColor = borderColor;
            outline.effectDistance = new Vector2(1.5f, -1.5f);

            Text txt = CreateUiText(visualGo.transform, "Label", label, fontSize, TextAnchor.MiddleCenter, Color.white);
            StretchRect(txt.rectTransform, Vector2.zero, Vector2.zero);

            _pokeButtons.Add(new PokeButtonEntry
            {
                Id = id,
                RootRt = btnRt,
                VisualRt = vRt,
                BgImage = img,
                BorderOutline = outline,
                LabelText = txt,
                BaseBgColor = baseBg,
                HoverBgColor = hoverBg,
                BaseBorderColor = borderColor,
                OnPoke = onPoke,
                WasPressedLastFrame = false,
                PressAnimUntil = -10f
            });
        }

        /// <summary>
        /// Rewrites every panel value from the live state. It runs each frame while the panel is
        /// open and once on opening, and sets the totals, energy, status banner, button labels,
        /// zone bars, mosaic colours and badges.
        /// </summary>
        private static void RefreshBodyPanelData()
        {
            if (_bodyHudPanelGo == null) return;

            float totalCurr = GetTotalCurrentHp();
            float totalMax = GetTotalMaxHp();
            // Ratios use the current total over 440 and stamina over its maximum.
            float totalRatio = Mathf.Clamp01(totalCurr / totalMax);

            float maxStam = GetMaxStamina();
            float stamRatio = maxStam > 0.01f ? Mathf.Clamp01(_currentStamina / maxStam) : 1f;

            if (_totalHpText != null)
            {
                _totalHpText.text = string.Format("{0} / {1} HP", Mathf.CeilToInt(totalCurr), Mathf.CeilToInt(totalMax));
                // Above 65% the total shows a fixed green; at or below that, it takes the zone
                // colour scale.
                _totalHpText.color = totalRatio > 0.65f ? new Color(0.18f, 0.82f, 0.14f, 1f) : GetZoneFillColor(totalRatio);
            }

            if (_energyValueText != null)
            {
                // With infinite stamina, the text shows INF and the multiplier in place of
                // numbers.
                _energyValueText.text = InfiniteStamina ? string.Format("INF ({0:F1}x)", StaminaMaxMultiplier) : string.Format("{0} / {1} EN", Mathf.CeilToInt(_currentStamina), Mathf.CeilToInt(maxStam));
            }

            if (_energyBarFill != null)
            {
                // Bars keep a 1% sliver so an empty bar stays visible. Energy turns orange at 25%
                // or less.
                _energyBarFill.rectTransform.localScale = new Vector3(Mathf.Max(0.01f, stamRatio), 1f, 1f);
                _energyBarFill.color = stamRatio > 0.25f ? new Color(0.22f, 0.54f, 0.72f, 1f) : new Color(0.88f, 0.35f, 0.18f, 1f);
            }

            if (_healthBarFill != null)
            {
                _healthBarFill.rectTransform.localScale = new Vector3(Mathf.Max(0.01f, totalRatio), 1f, 1f);
                _healthBarFill.color = totalRatio > 0.65f ? new Color(0.14f, 0.68f, 0.12f, 1f) : GetZoneFillColor(totalRatio);
            }

            if (_statusBannerText != null)
            {
                List<string> parts = new List<string>();
                if (HasActivePainkiller()) parts.Add($"PAINKILL ({Mathf.CeilToInt(_painkillerUntilTime - Time.unscaledTime)}s)");
                if (HasActiveContusion()) parts.Add($"STUN ({Mathf.CeilToInt(_contusionUntilTime - Time.unscaledTime)}s)");
                // REGEN is listed whenever regen is on, so STABLE appears only with regen off and
                // no painkiller or stun active.
                if (EnableLimbRegen) parts.Add($"REGEN x{LimbRegenSpeedMultiplier:F1}");
                _statusBannerText.text = parts.Count > 0 ? string.Join(" | ", parts) : "STABLE";
            }

            int bCount = CountLightBleeds();
            int aCount = CountArterialBleeds();
            int fCount = CountFractures();

            float bRem = GetRemainingCooldown(_bandageCooldownUntil);
            float tRem = GetRemainingCooldown(_tourniquetCooldownUntil);
            float sRem = GetRemainingCooldown(_splintCooldownUntil);
            float pRem = GetRemainingCooldown(_painkillerCooldownUntil);

            for (int i = 0; i < _pokeButtons.Count; i++)
            {
                var pb = _pokeButtons[i];
                if (pb.LabelText == null) continue;

                if (pb.Id == "BANDAGE")
                {
                    // Each label shows the remaining cooldown in square brackets, in grey;
                    // otherwise it shows the count of treatable injuries in parentheses. Example:
                    // BANDAGE [4s] during cooldown, BANDAGE (2) with two light bleeds.
                    pb.LabelText.text = bRem > 0.05f ? $"BANDAGE [{Mathf.CeilToInt(bRem)}s]" : (bCount > 0 ? $"BANDAGE ({bCount})" : "BANDAGE");
                    pb.LabelText.color = bRem > 0.05f ? new Color(0.6f, 0.6f, 0.6f, 1f) : Color.white;
                }
                else if (pb.Id == "TOURNIQUET")
                {
                    pb.LabelText.text = tRem > 0.05f ? $"TOURNIQ [{Mathf.CeilToInt(tRem)}s]" : (aCount > 0 ? $"TOURNIQ ({aCount})" : "TOURNIQ.");
                    pb.LabelText.color = tRem > 0.05f ? new Color(0.6f, 0.6f, 0.6f, 1f) : Color.white;
                }
                else if (pb.Id == "SPLINT")
                {
                    pb.LabelText.text = sRem > 0.05f ? $"SPLINT [{Mathf.CeilToInt(sRem)}s]" : (fCount > 0 ? $"SPLINT ({fCount})" : "SPLINT");
                    pb.LabelText.color = sRem > 0.05f ? new Color(0.6f, 0.6f, 0.6f, 1f) : Color.white;
                }
                else if (pb.Id == "PAINKILL")
                {
                    // The painkiller label shows its cooldown first and the remaining effect after
                    // that: 10 s after use it reads PAIN [5s], and at 20 s PAIN (100s).
                    if (pRem > 0.05f) pb.LabelText.text = $"PAIN [{Mathf.CeilToInt(pRem)}s]";
                    else if (HasActivePainkiller()) pb.LabelText.text = $"PAIN ({Mathf.CeilToInt(_painkillerUntilTime - Time.unscaledTime)}s)";
                    else pb.LabelText.text = "PAINKILL";
                    pb.LabelText.color = pRem > 0.05f ? new Color(0.6f, 0.6f, 0.6f, 1f) : Color.white;
                }
            }

            // Update mosaic pixels based on each limb's health percentage
            Color outlineC = new Color(0.04f, 0.05f, 0.06f, 0.98f);
            // Four fixed shades serve layers 2, 5, 6 and 7; only layers 1, 3 and 4 follow health.
            Color mattC = new Color(0.05f, 0.07f, 0.06f, 0.96f);
            Color brightC = new Color(0.14f, 0.16f, 0.19f, 0.98f);
            Color glowOpC = new Color(0.32f, 0.36f, 0.42f, 0.98f);

            for (int i = 0; i < 7; i++)
            {
                float curr = CurrentZoneHp[i];
                float maxH = MaxZoneHp[i];
                float ratio = Mathf.Clamp01(curr / maxH);
                // A zone at 0.01 HP or less is drawn blacked, with a dark red bar, a red mosaic
                // and the BLK badge.
                bool isBlacked = (curr <= 0.01f);

                // Update compact fractional progress bar under this limb
                Color fillC = isBlacked ? new Color(0.28f, 0.05f, 0.05f, 1f) : GetZoneFillColor(ratio);
                if (_zoneBarFills[i] != null)
                {
                    _zoneBarFills[i].color = fillC;
                    // Zone bars keep at least 2% width.
                    _zoneBarFills[i].rectTransform.localScale = new Vector3(Mathf.Max(0.02f, ratio), 1f, 1f);
                }
                if (_zoneHpTexts[i] != null)
                {
                    // Values round up, so 0.3 HP still reads as 1.
                    _zoneHpTexts[i].text = $"{Mathf.CeilToInt(curr)}/{Mathf.CeilToInt(maxH)}";
                }

                // Layer 1 is the fill colour darkened to about 80%. Layers 3 and 4 blend it 56%
                // and 76% toward near-white for the highlights.
                Color baseC = isBlacked ? new Color(0.24f, 0.05f, 0.05f, 0.94f) : new Color(fillC.r * 0.78f, fillC.g * 0.82f, fillC.b * 0.78f, 0.92f);
                Color highlightC = isBlacked ? new Color(0.62f, 0.16f, 0.16f, 0.98f) : Color.Lerp(fillC, new Color(0.84f, 0.94f, 0.86f, 1f), 0.56f);
                Color strongHighlightC = isBlacked ? new Color(0.86f, 0.24f, 0.22f, 1f) : Color.Lerp(fillC, new Color(0.95f, 1f, 0.96f, 1f), 0.76f);

                List<MosaicBlock> blockList = _zoneMosaicBlocks[i];
                for (int k = 0; k < blockList.Count; k++)
                {
                    var mb = blockList[k];
                    if (mb.Img == null) continue;
                    switch (mb.Layer)
                    {
                        case 1: mb.Img.color = baseC; break;
                        case 2: mb.Img.color = outlineC; break;
                        case 3: mb.Img.color = highlightC; break;
                        case 4: mb.Img.color = strongHighlightC; break;
                        case 5: mb.Img.color = mattC; break;
                        case 6: mb.Img.color = brightC; break;
                        case 7: mb.Img.color = glowOpC; break;
                    }
                }

                // Update injury status icons
                if (_zoneBlackedIcons[i] != null) _zoneBlackedIcons[i].SetActive(isBlacked);
                if (_zoneLightBleedIcons[i] != null) _zoneLightBleedIcons[i].SetActive(LightBleeds[i]);
                if (_zoneArterialIcons[i] != null) _zoneArterialIcons[i].SetActive(ArterialBleeds[i]);
                if (_zoneFractureIcons[i] != null) _zoneFractureIcons[i].SetActive(Fractures[i]);
            }

            if (_headContusionIcon != null)
            {
                _headContusionIcon.SetActive(HasActiveContusion());
            }
        }

        /// <summary>
        /// Maps a health fraction to green at 75% or more, yellow from 45%, orange from 20% and red
        /// below that. Example: an arm at 30 of 60 is at 0.5 and shows yellow.
        /// </summary>
        private static Color GetZoneFillColor(float ratio)
        {
            if (ratio >= 0.75f) return new Color(0.14f, 0.74f, 0.12f, 1f);
            if (ratio >= 0.45f) return new Color(0.95f, 0.82f, 0.2f, 1f);
            if (ratio >= 0.2f) return new Color(0.96f, 0.48f, 0.16f, 1f);
            return new Color(0.92f, 0.18f, 0.18f, 1f);
        }

        /// <summary>
        /// Creates a non-raycast Text that uses the shared font.
        /// </summary>
        private static Text CreateUiText(Transform parent, string name, string content, int fontSize, TextAnchor alignment, Color color)
        {
            GameObject go = new GameObject(name);
            go.transform.SetParent(parent, false);
            Text txt = go.AddComponent<Text>();
            txt.text = content;
            txt.font = ResolveUiFont();
            txt.fontSize = fontSize;
            txt.alignment = alignment;
            txt.color = color;
            txt.raycastTarget = false;
            return txt;
        }

        /// <summary>
        /// Stretches a rect to fill its parent, with the given offsets.
        /// </summary>
        private static void StretchRect(RectTransform rt, Vector2 offsetMin, Vector2 offsetMax)
        {
            rt.anchorMin = Vector2.zero;
            rt.anchorMax = Vector2.one;
            rt.offsetMin = offsetMin;
            rt.offsetMax = offsetMax;
        }

        /// <summary>
        /// Takes the first Font returned by FindObjectsOfTypeAll, which may be any loaded font,
        /// else an OS Arial. The first success is cached; a failed lookup is tried again on the
        /// next call.
        /// </summary>
        private static Font ResolveUiFont()
        {
            if (_uiFont != null) return _uiFont;
            try
            {
                Font[] fonts = Resources.FindObjectsOfTypeAll<Font>();
                if (fonts != null && fonts.Length > 0)
                {
                    _uiFont = fonts[0];
                    return _uiFont;
                }
            }
            catch { }
            try { _uiFont = Font.CreateDynamicFontFromOSFont("Arial", 16); } catch { }
            return _uiFont;
        }

        // Mosaic grid helpers
        private static void FillPixel(int x, int y, BodyZone zone, int layer, ref int[,] zoneMap, ref int[,] layerMap)
        {
            if (x >= 1 && x < 47 && y >= 1 && y < 63)
            {
                zoneMap[y, x] = (int)zone + 1;
                layerMap[y, x] = layer;
            }
        }

        /// <summary>
        /// Corners are inclusive: FillRect from (22,60) to (28,61) fills 7 × 2 = 14 cells.
        /// </summary>
        private static void FillRect(int x0, int y0, int x1, int y1, BodyZone zone, int layer, ref int[,] zoneMap, ref int[,] layerMap)
        {
            for (int py = y0; py <= y1; py++)
            {
                for (int px = x0; px <= x1; px++)
                {
                    FillPixel(px, py, zone, layer, ref zoneMap, ref layerMap);
                }
            }
        }

        /// <summary>
        /// Draws an integer line from (x0,y0) to (x1,y1) by error accumulation. With thick set, it
        /// also fills the cell to the right of each point and the one above it. Example from
        /// (21,35) to (25,36): the points are (21,35), (22,35), (23,36), (24,36) and (25,36).
        /// </summary>
        private static void FillLine(int x0, int y0, int x1, int y1, BodyZone zone, int layer, bool thick, ref int[,] zoneMap, ref int[,] layerMap)
        {
            int dx = Math.Abs(x1 - x0);
            int sx = x0 < x1 ? 1 : -1;
            int dy = -Math.Abs(y1 - y0);
            int sy = y0 < y1 ? 1 : -1;
            int err = dx + dy;

            while (true)
            {
                FillPixel(x0, y0, zone, layer, ref zoneMap, ref layerMap);
                if (thick)
                {
                    FillPixel(x0 + 1, y0, zone, layer, ref zoneMap, ref layerMap);
                    FillPixel(x0, y0 + 1, zone, layer, ref zoneMap, ref layerMap);
                }

                if (x0 == x1 && y0 == y1) break;
                int e2 = 2 * err;
                if (e2 >= dy) { err += dy; x0 += sx; }
                if (e2 <= dx) { err += dx; y0 += sy; }
            }
        }

        // ==================== Core Human Interaction, Animation & Damage Handlers ====================
        private static float GetFloatMember(object target, PropertyInfo prop, FieldInfo field, float fallback)
        {
            if (target == null) return fallback;
            try
            {
                object val = prop != null ? prop.GetValue(target) : field?.GetValue(target);
                if (val != null) return Convert.ToSingle(val);
            }
            catch { }
            return fallback;
        }

        /// <summary>
        /// A lookup by game-side type returns a plain Component wrapper, which reflection on the
        /// found type's members rejects; this returns it as that type, or null when it is not one.
        /// </summary>
        private static Component CastToFoundType(Component comp, Type foundType)
        {
            if (comp == null) return null;
            return typeof(Il2CppObjectBase).GetMethod("TryCast").MakeGenericMethod(foundType).Invoke(comp, null) as Component;
        }

        /// <summary>
        /// Writes to a writable property first, else to the field, and swallows any error.
        /// </summary>
        private static void SetFloatMember(object target, PropertyInfo prop, FieldInfo field, float value)
        {
            if (target == null) return;
            try
            {
                if (prop != null && prop.CanWrite) prop.SetValue(target, value);
                else if (field != null) field.SetValue(target, value);
            }
            catch { }
        }

        /// <summary>
        /// Harmony prefix on ReceiveAttack; returning false skips the game's method. Hits on other
        /// rigs run normally and hits during grace vanish. Otherwise the zone and kind are
        /// recorded, the damage goes to the zones, the attack's damage member is zeroed and the
        /// original is skipped. A zero-damage attack still records its zone, then runs normally.
        /// </summary>
        private static bool OnPlayerReceiveAttackPrefix(Component __instance, ref object __0)
        {
            if (!IsEnabled || __instance == null || __0 == null || _localRig == null) return true;

            RigManager hitRig = __instance.GetComponentInParent<RigManager>();
            if (hitRig != _localRig) return true;
            // Grace swallows the hit completely, including the game's own handling of it.
            if (Time.unscaledTime < _spawnGraceUntilTime) return false;

            BodyZone hitZone = DetermineHitZone(__instance, _localRig, __0);
            bool isBallistic = IsBallisticAttack(__0);

            // Recorded before the damage check, so a TakeDamage or health drop that follows can
            // reuse the zone.
            _lastDetectedHitZone = hitZone;
            _lastDetectedHitTime = Time.unscaledTime;
            _lastDetectedHitBallistic = isBallistic;

            float rawDamageVal = GetFloatMember(__0, _attackDamageProp, _attackDamageField, 0f);
            if (rawDamageVal <= 0.02f)
            {
                return true;
            }

            _lastDirectAttackHandledTime = Time.unscaledTime;
            ApplyLimbDamage(hitZone, rawDamageVal, false, isBallistic);
            SetFloatMember(__0, _attackDamageProp, _attackDamageField, 0f);
            return false;
        }

        /// <summary>
        /// Harmony prefix on TakeDamage. Within 0.02 s of a handled ReceiveAttack, the call is
        /// taken as the same hit and zeroed. Otherwise the zone comes from the receiver itself,
        /// from a hit detected in the last 0.20 s, or from the position-based chain with no attack.
        /// The damage always goes to the zones, and the game's method is skipped.
        /// </summary>
        private static bool OnPlayerTakeDamagePrefix(Component __instance, ref float __0)
        {
            if (!IsEnabled || __instance == null || __0 <= 0.02f || _localRig == null) return true;

            RigManager hitRig = __instance.GetComponentInParent<RigManager>();
            if (hitRig != _localRig) return true;
            if (Time.unscaledTime < _spawnGraceUntilTime) return false;
            if (Time.unscaledTime - _lastDirectAttackHandledTime <= 0.02f)
            {
                __0 = 0f;
                return false;
            }

            BodyZone resolvedZone;
            if (TryGetZoneFromReceiverComponent(__instance, out BodyZone directZone))
            {
                resolvedZone = directZone;
            }
            else if (Time.unscaledTime - _lastDetectedHitTime <= 0.20f)
            {
                resolvedZone = _lastDetectedHitZone;
            }
            else
            {
                resolvedZone = DetermineHitZone(__instance, _localRig, null);
            }

            // Without a recent attack record, the damage counts as ballistic.
            bool isBallistic = (Time.unscaledTime - _lastDetectedHitTime <= 0.20f) ? _lastDetectedHitBallistic : true;
            ApplyLimbDamage(resolvedZone, __0, false, isBallistic);

            __0 = 0f;
            return false;
        }

        /// <summary>
        /// Blocks the game's Death for the local player unless TriggerLimbDeath started it, so
        /// while the mod is on, the game cannot end the player's life by itself.
        /// </summary>
        private static bool OnPlayerDeathPrefix(Component __instance)
        {
            if (!IsEnabled || __instance == null || _localRig == null) return true;

            RigManager deathRig = __instance.GetComponentInParent<RigManager>();
            if (deathRig != _localRig) return true;

            return _allowVanillaDeath || _isDeadHandled;
        }

        /// <summary>
        /// Runs after a respawn or restore method on the local rig, resetting all limbs and
        /// granting 1.5 s of grace.
        /// </summary>
        private static void OnPlayerRespawnPostfix(Component __instance)
        {
            if (!IsEnabled || __instance == null || _localRig == null) return;

            RigManager respawnRig = __instance.GetComponentInParent<RigManager>();
            if (respawnRig != _localRig) return;

            ResetAllLimbs();
            _spawnGraceUntilTime = Time.unscaledTime + 1.5f;
            Instance?.LoggerInstance.Msg("[Limbs+] Player Respawn hook triggered — all limbs reset.");
        }

        // ==================== Radial PageView & WristHub Injector ====================
        private static string ReadPageItemName(object item)
        {
            if (item == null) return string.Empty;
            try
            {
                BindingFlags flags = BindingFlags.Public | BindingFlags.NonPublic | BindingFlags.Instance | BindingFlags.IgnoreCase;
                Type itype = item.GetType();
                PropertyInfo pn = itype.GetProperty("name", flags) ?? itype.GetProperty("title", flags);
                FieldInfo fn = itype.GetField("name", flags) ?? itype.GetField("_name", flags);
                return (pn != null ? pn.GetValue(item) : fn?.GetValue(item)) as string ?? string.Empty;
            }
            catch { return string.Empty; }
        }

        /// <summary>
        /// Catches selection of the BODY HP item, by identity or by name, opens the panel and skips
        /// the game's own handling. All other items run normally.
        /// </summary>
        private static bool OnPageItemInvokePrefix(object __instance)
        {
            if (!IsEnabled || __instance == null) return true;
            if (_bodyHpPageItem != null && __instance == _bodyHpPageItem)
            {
                OpenBodyHpSection();
                return false;
            }

            string name = ReadPageItemName(__instance);
            if (name.IndexOf("BODY HP", StringComparison.OrdinalIgnoreCase) >= 0)
            {
                OpenBodyHpSection();
                return false;
            }
            return true;
        }

        /// <summary>
        /// Returns an open-panel delegate of the requested type. It uses the stored managed or
        /// converted Action when the type matches, else makes a fresh conversion through the
        /// generic DelegateSupport.ConvertDelegate, and returns null when that fails. Fresh
        /// conversions are not stored.
        /// </summary>
        private static object ConvertToIl2CppDelegate(Type targetDelegateType)
        {
            if (targetDelegateType == typeof(Action)) return _rootedManagedOpenAction;
            if (targetDelegateType == typeof(Il2CppSystem.Action)) return _rootedIl2CppOpenAction;

            MethodInfo[] ms = typeof(DelegateSupport).GetMethods(BindingFlags.Public | BindingFlags.Static);
            for (int i = 0; i < ms.Length; i++)
            {
                if (ms[i].Name == "ConvertDelegate" && ms[i].IsGenericMethodDefinition)
                {
                    try
                    {
                        MethodInfo g = ms[i].MakeGenericMethod(new Type[] { targetDelegateType });
                        return g.Invoke(null, new object[] { _rootedManagedOpenAction });
                    }
                    catch { }
                }
            }
            return null;
        }

        /// <summary>
        /// Picks a direction value for the injected item: a name containing NorthWest, else the
        /// first name containing North in GetNames order, which follows the underlying values, else
        /// value 0.
        /// </summary>
        private static object ResolveNorthWestDirection(Type dirEnumType)
        {
            string[] names = Enum.GetNames(dirEnumType);
            for (int i = 0; i < names.Length; i++)
            {
                if (names[i].IndexOf("NorthWest", StringComparison.OrdinalIgnoreCase) >= 0)
                    return Enum.Parse(dirEnumType, names[i]);
            }
            for (int i = 0; i < names.Length; i++)
            {
                if (names[i].IndexOf("North", StringComparison.OrdinalIgnoreCase) >= 0)
                    return Enum.Parse(dirEnumType, names[i]);
            }
            return Enum.ToObject(dirEnumType, 0);
        }

        /// <summary>
        /// Writes the open delegate into every callback-named property or field the item has,
        /// converted to that member's own type.
        /// </summary>
        private static void AssignItemActionMembers(object pageItem)
        {
            if (pageItem == null) return;
            BindingFlags flags = BindingFlags.Public | BindingFlags.NonPublic | BindingFlags.Instance | BindingFlags.IgnoreCase;
            Type pType = pageItem.GetType();
            string[] cbNames = { "action", "_action", "onClick", "_onClick", "callback", "_callback", "onSelect", "_onSelect" };

            for (int i = 0; i < cbNames.Length; i++)
            {
                PropertyInfo p = pType.GetProperty(cbNames[i], flags);
                if (p != null && p.CanWrite)
                {
                    object converted = ConvertToIl2CppDelegate(p.PropertyType);
                    if (converted != null)
                    {
                        try { p.SetValue(pageItem, converted); } catch { }
                    }
                }

                FieldInfo f = pType.GetField(cbNames[i], flags);
                if (f != null)
                {
                    object converted = ConvertToIl2CppDelegate(f.FieldType);
                    if (converted != null)
                    {
                        try { f.SetValue(pageItem, converted); } catch { }
                    }
                }
            }
        }

        /// <summary>
        /// Before the radial menu renders a page, adds a BODY HP item to pages that look like the
        /// main menu, meaning they list Inventory, Preferences or Levels, unless one is already
        /// there. It always returns true, so the render then includes the new item.
        /// </summary>
        private static bool OnPageViewRenderPrefix(Component __instance, object __0)
        {
            if (!IsEnabled || __instance == null || __0 == null || _pageItemType == null) return true;

            try
            {
                Type containerType = __0.GetType();
                BindingFlags flags = BindingFlags.Public | BindingFlags.NonPublic | BindingFlags.Instance | BindingFlags.IgnoreCase;
                PropertyInfo itemsProp = containerType.GetProperty("items", flags);
                FieldInfo itemsField = containerType.GetField("items", flags) ?? containerType.GetField("_items", flags);

                // Items are accessed through a Count property, get_Item and Add, all found by
                // reflection. The page is left alone when any of them is missing.
                object itemsObj = itemsProp != null ? itemsProp.GetValue(__0) : itemsField?.GetValue(__0);
                if (itemsObj == null) return true;

                PropertyInfo countProp = itemsObj.GetType().GetProperty("Count", flags);
                MethodInfo indexerGet = itemsObj.GetType().GetMethod("get_Item", flags);
                MethodInfo addMethod = itemsObj.GetType().GetMethod("Add", flags);

                if (countProp == null || indexerGet == null || addMethod == null) return true;

                int count = (int)countProp.GetValue(itemsObj);
                bool hasMainMenu = false;
                bool hasOurItem = false;

                for (int i = 0; i < count; i++)
                {
                    object pi = indexerGet.Invoke(itemsObj, new object[] { i });
                    if (pi == null) continue;
                    string name = ReadPageItemName(pi);
                    if (name.IndexOf("BODY HP", StringComparison.OrdinalIgnoreCase) >= 0)
                    {
                        hasOurItem = true;
                        // An existing item is remembered for the identity match in
                        // OnPageItemInvokePrefix.
                        _bodyHpPageItem = pi;
                    }
                    if (name.IndexOf("Inventory", StringComparison.OrdinalIgnoreCase) >= 0 ||
                        name.IndexOf("Preferences", StringComparison.OrdinalIgnoreCase) >= 0 ||
                        name.IndexOf("Levels", StringComparison.OrdinalIgnoreCase) >= 0)
                    {
                        hasMainMenu = true;
                    }
                }

                if (hasMainMenu && !hasOurItem)
                {
                    // Takes the first public constructor whose parameters are all a string, an
                    // enum, a callback or a Sprite, each at most once, and that has at least a
                    // name and a callback. Every argument slot therefore gets a value.
                    ConstructorInfo[] cons = _pageItemType.GetConstructors(BindingFlags.Public | BindingFlags.Instance);
                    for (int c = 0; c < cons.Length; c++)
                    {
                        ParameterInfo[] ps = cons[c].GetParameters();
                        int nameIdx = -1, enumIdx = -1, cbIdx = -1, spriteIdx = -1;
                        bool hasUnknown = false;

                        for (int i = 0; i < ps.Length; i++)
                        {
                            Type pt = ps[i].ParameterType;
                            // A parameter counts as a callback when it is an Action, any game-side
                            // delegate, or any type whose full name contains Action.
                            bool isCb = pt == typeof(Action) || pt == typeof(Il2CppSystem.Action) || typeof(Il2CppSystem.Delegate).IsAssignableFrom(pt) || (pt.FullName != null && pt.FullName.Contains("Action"));

                            if (pt == typeof(string) && nameIdx < 0) nameIdx = i;
                            else if (pt.IsEnum && enumIdx < 0) enumIdx = i;
                            else if (isCb && cbIdx < 0) cbIdx = i;
                            else if (pt == typeof(Sprite) && spriteIdx < 0) spriteIdx = i;
                            else hasUnknown = true;
                        }

                        if (!hasUnknown && nameIdx >= 0 && cbIdx >= 0)
                        {
                            object delObj = ConvertToIl2CppDelegate(ps[cbIdx].ParameterType);
                            // A constructor whose callback type cannot be converted is passed over
                            // for the next one.
                            if (delObj == null) continue;

                            object[] constructArgs = new object[ps.Length];
                            constructArgs[nameIdx] = "BODY HP";
                            constructArgs[cbIdx] = delObj;

                            if (enumIdx >= 0) constructArgs[enumIdx] = ResolveNorthWestDirection(ps[enumIdx].ParameterType);
                            if (spriteIdx >= 0) constructArgs[spriteIdx] = _solidWhiteSprite;

                            object piObj = cons[c].Invoke(constructArgs);
                            _bodyHpPageItem = piObj;
                            // After construction, the item's callback-named members are also set
                            // to the open delegate before the item is added to the page's list.
                            AssignItemActionMembers(piObj);
                            addMethod.Invoke(itemsObj, new object[] { piObj });
                            Instance?.LoggerInstance.Msg("[Limbs+] Registered BODY HP in radial menu.");
                            break;
                        }
                    }
                }
            }
            catch { }
            return true;
        }
    }
}
