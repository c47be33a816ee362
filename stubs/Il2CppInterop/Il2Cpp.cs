// Stand-in for Il2CppInterop's runtime (Il2CppSystem.Object, Type, Delegate, Action; Il2CppType and
// DelegateSupport): game-side objects report their runtime type, and a game-side Action wraps and
// invokes a managed delegate. Only the members the mod and the game stand-in call.
using System;

namespace Il2CppSystem
{
    /// <summary>
    /// Base of every game-side object.
    /// </summary>
    public class Object
    {
        public Type GetIl2CppType() => Il2CppInterop.Runtime.Il2CppType.From(GetType());
    }

    public class Type : Object
    {
        internal Type(System.Type managedType)
        {
            ManagedType = managedType;
        }

        internal System.Type ManagedType { get; }

        public string Name => ManagedType.Name;
    }

    public class Delegate : Object
    {
        protected Delegate(System.Delegate managed)
        {
            Managed = managed;
        }

        internal System.Delegate Managed { get; }
    }

    public class Action : Delegate
    {
        public Action(System.Action managed) : base(managed)
        {
        }

        public void Invoke() => ((System.Action)Managed)();
    }
}

namespace Il2CppInterop.Runtime
{
    public static class Il2CppType
    {
        public static Il2CppSystem.Type From(Type type) => new Il2CppSystem.Type(type);
    }

    public static class DelegateSupport
    {
        /// <summary>
        /// Wraps a managed delegate in the game-side delegate type, whose constructor takes it.
        /// </summary>
        public static TIl2Cpp ConvertDelegate<TIl2Cpp>(Delegate managed) where TIl2Cpp : Il2CppSystem.Delegate
        {
            return (TIl2Cpp)Activator.CreateInstance(typeof(TIl2Cpp), managed);
        }
    }
}
