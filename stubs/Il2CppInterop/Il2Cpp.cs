// Stand-in for Il2CppInterop's runtime (Il2CppObjectBase, Il2CppSystem.Object, Type, Delegate,
// Action; Il2CppType and DelegateSupport): game-side objects report their runtime type, a wrapper
// made under a base type casts back to the object's own type, and a game-side Action wraps and
// invokes a managed delegate. Only the members the mod and the game stand-in call.
using System;
using Il2CppInterop.Runtime.InteropTypes;

namespace Il2CppSystem
{
    /// <summary>
    /// Base of every game-side object.
    /// </summary>
    public class Object : Il2CppObjectBase
    {
        public Type GetIl2CppType() => Il2CppInterop.Runtime.Il2CppType.From((Native ?? this).GetType());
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

namespace Il2CppInterop.Runtime.InteropTypes
{
    /// <summary>
    /// Base of every managed wrapper of a game-side object. A lookup whose declared return type is
    /// a base type hands out a wrapper of that base type, whose Native is the object found.
    /// </summary>
    public class Il2CppObjectBase
    {
        internal Il2CppObjectBase Native;

        /// <summary>
        /// The object as the asked-for type, or null when it is not one.
        /// </summary>
        public T TryCast<T>() where T : Il2CppObjectBase => (Native ?? this) as T;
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
