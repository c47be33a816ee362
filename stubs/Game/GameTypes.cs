// Stand-in for the game's own types that the mod finds by name (Il2CppSLZ.Marrow and
// Il2CppSLZ.VRMK): the player rig's parts, health, damage receivers, attacks and the radial
// pop-up menu. Plain stand-ins that let the mod's code run; only the members it, the start and
// the tests use. Patched methods are never inlined, so Harmony's patches always take effect.
using System;
using System.Collections.Generic;
using System.Runtime.CompilerServices;
using Il2CppSLZ.VRMK;
using UnityEngine;
using UnityEngine.UI;

namespace Il2CppSLZ.VRMK
{
    public class Avatar : MonoBehaviour
    {
        public Animator animator { get; set; }
    }
}

namespace Il2CppSLZ.Marrow
{
    public class RigManager : MonoBehaviour
    {
        public Avatar avatar;
        public PhysicsRig physicsRig;
        public ControllerRig controllerRig;
    }

    public class PhysicsRig : MonoBehaviour
    {
        public Hand leftHand;
        public Hand rightHand;
    }

    public class Hand : MonoBehaviour
    {
    }

    /// <summary>
    /// Tracks the head and both controllers, and holds the locomotion speed the game moves the
    /// player at.
    /// </summary>
    public class ControllerRig : MonoBehaviour
    {
        public Transform head;
        public BaseController leftController;
        public BaseController rightController;

        public float maxVelocity { get; set; } = 3f;
    }

    public class BaseController : MonoBehaviour
    {
        /// <summary>
        /// Whether the player holds the trigger, set by the game's input.
        /// </summary>
        public bool triggerHeld;

        public bool GetPrimaryInteractionButton() => triggerHeld;

        /// <summary>
        /// Pulses the controller; the stand-in reports the pulse on standard output.
        /// </summary>
        public void PlayHaptic(float delay, float duration, float frequency, float amplitude)
        {
            Console.WriteLine($"[Haptic] {name}: {duration:F2} s at {frequency:F0} Hz, amplitude {amplitude:F2}");
        }
    }

    public enum AttackType
    {
        Piercing,
        Blunt
    }

    public class Attack : Il2CppSystem.Object
    {
        public float damage;
        public Vector3 origin;
        public Vector3 direction;
        public Vector3 normal;
        public Collider collider;
        public AttackType attackType;
    }

    /// <summary>
    /// The player's health, on the rig's root.
    /// </summary>
    public class Player_Health : MonoBehaviour
    {
        public float curr_Health = 100f;
        public float max_Health = 100f;
        public bool isDead;

        [MethodImpl(MethodImplOptions.NoInlining)]
        public void ReceiveAttack(Attack attack) => TakeDamage(attack.damage);

        [MethodImpl(MethodImplOptions.NoInlining)]
        public void TakeDamage(float damage)
        {
            curr_Health = Math.Max(0f, curr_Health - damage);
            if (curr_Health <= 0f && !isDead) Death();
        }

        [MethodImpl(MethodImplOptions.NoInlining)]
        public void Death()
        {
            isDead = true;
            curr_Health = 0f;
        }

        [MethodImpl(MethodImplOptions.NoInlining)]
        public void Respawn()
        {
            isDead = false;
            curr_Health = max_Health;
        }
    }

    /// <summary>
    /// Sits on each body-part collider of the physics rig and hands what hits it to the rig's
    /// health.
    /// </summary>
    public class PlayerDamageReceiver : MonoBehaviour
    {
        public enum BodyPart
        {
            Head,
            Chest,
            Pelvis,
            ArmLeft,
            ArmRight,
            LegLeft,
            LegRight
        }

        public BodyPart bodyPart;

        [MethodImpl(MethodImplOptions.NoInlining)]
        public void ReceiveAttack(Attack attack) => GetComponentInParent<Player_Health>().TakeDamage(attack.damage);
    }
}

namespace Il2CppSLZ.Marrow.Menu
{
    public enum Direction
    {
        North,
        NorthEast,
        East,
        SouthEast,
        South,
        SouthWest,
        West,
        NorthWest
    }

    public class PageItem : Il2CppSystem.Object
    {
        public string name;
        public Direction direction;
        public Il2CppSystem.Action callback;

        public PageItem(string name, Direction direction, Il2CppSystem.Action callback)
        {
            this.name = name;
            this.direction = direction;
            this.callback = callback;
        }

        [MethodImpl(MethodImplOptions.NoInlining)]
        public void Invoke() => callback?.Invoke();
    }

    public class MenuPage : Il2CppSystem.Object
    {
        public List<PageItem> items = new List<PageItem>();
    }

    /// <summary>
    /// Shows one page of the radial menu, an item a label around its centre.
    /// </summary>
    public class PageView : MonoBehaviour
    {
        public MenuPage page;

        /// <summary>
        /// The item the player's hand points at, or null.
        /// </summary>
        public PageItem pointedItem { get; set; }

        /// <summary>
        /// Replaces the labels with one Text per item of the page, 12 cm from the centre in the
        /// item's direction.
        /// </summary>
        [MethodImpl(MethodImplOptions.NoInlining)]
        public void Render(MenuPage newPage)
        {
            foreach (Text old in GetComponentsInChildren<Text>(true)) Destroy(old.gameObject);
            page = newPage;
            pointedItem = null;
            foreach (PageItem item in newPage.items)
            {
                GameObject label = new GameObject("Label_" + item.name);
                label.transform.SetParent(transform, false);
                Text text = label.AddComponent<Text>();
                text.text = item.name;
                double angle = (int)item.direction * Math.PI / 4.0;
                label.transform.localPosition = new Vector3((float)Math.Sin(angle), (float)Math.Cos(angle), 0f) * 0.12f;
            }
        }
    }

    public class PopUpMenuView : MonoBehaviour
    {
        public PageView radialPageView;
        public MenuPage mainPage;
    }
}
