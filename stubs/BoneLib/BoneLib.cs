// Stand-in for BoneLib: Player, which reads the local player's rig that the game spawned, and
// BoneMenu pages whose elements keep their values and fire their callbacks when used. Only the
// members the mod, the start and the tests call.
using System;
using System.Collections.Generic;
using Il2CppSLZ.Marrow;
using UnityEngine;

namespace BoneLib
{
    public static class Player
    {
        /// <summary>
        /// The local player's rig, set by the game when it spawns one.
        /// </summary>
        public static RigManager RigManager { get; set; }

        public static PhysicsRig GetPhysicsRig() => RigManager == null ? null : RigManager.physicsRig;

        public static Transform Head => RigManager == null ? null : RigManager.controllerRig.head;
        public static Hand LeftHand => RigManager == null ? null : RigManager.physicsRig.leftHand;
        public static Hand RightHand => RigManager == null ? null : RigManager.physicsRig.rightHand;
        public static BaseController LeftController => RigManager == null ? null : RigManager.controllerRig.leftController;
        public static BaseController RightController => RigManager == null ? null : RigManager.controllerRig.rightController;
    }
}

namespace BoneLib.BoneMenu
{
    public abstract class Element
    {
        protected Element(string name)
        {
            ElementName = name;
        }

        public string ElementName { get; }
    }

    public sealed class Page : Element
    {
        private Page(string name, Color color) : base(name)
        {
        }

        public static Page Root { get; } = new Page("Root", Color.white);

        /// <summary>
        /// The page's elements, in the order they were created.
        /// </summary>
        public List<Element> Elements { get; } = new List<Element>();

        public Page CreatePage(string name, Color color) => Add(new Page(name, color));

        public BoolElement CreateBool(string name, Color color, bool startValue, Action<bool> callback) => Add(new BoolElement(name, color, startValue, callback));

        public FloatElement CreateFloat(string name, Color color, float startValue, float increment, float minValue, float maxValue, Action<float> callback)
        {
            return Add(new FloatElement(name, color, startValue, increment, minValue, maxValue, callback));
        }

        public FunctionElement CreateFunction(string name, Color color, Action callback) => Add(new FunctionElement(name, color, callback));

        private T Add<T>(T element) where T : Element
        {
            Elements.Add(element);
            return element;
        }
    }

    public sealed class FunctionElement : Element
    {
        private readonly Action _callback;

        internal FunctionElement(string name, Color color, Action callback) : base(name)
        {
            _callback = callback;
        }

        public void Invoke() => _callback?.Invoke();
    }

    public sealed class BoolElement : Element
    {
        private readonly Action<bool> _callback;

        internal BoolElement(string name, Color color, bool value, Action<bool> callback) : base(name)
        {
            Value = value;
            _callback = callback;
        }

        public bool Value { get; private set; }

        /// <summary>
        /// Takes the value the player toggled to and fires the callback with it.
        /// </summary>
        public void SetValue(bool value)
        {
            Value = value;
            _callback?.Invoke(value);
        }
    }

    public sealed class FloatElement : Element
    {
        private readonly Action<float> _callback;
        private readonly float _minValue;
        private readonly float _maxValue;

        internal FloatElement(string name, Color color, float value, float increment, float minValue, float maxValue, Action<float> callback) : base(name)
        {
            Value = value;
            _minValue = minValue;
            _maxValue = maxValue;
            _callback = callback;
        }

        public float Value { get; private set; }

        /// <summary>
        /// Takes the value, kept inside the element's range, and fires the callback with it.
        /// </summary>
        public void SetValue(float value)
        {
            Value = Mathf.Clamp(value, _minValue, _maxValue);
            _callback?.Invoke(Value);
        }
    }
}
