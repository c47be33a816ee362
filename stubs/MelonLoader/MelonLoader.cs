// Stand-in for MelonLoader: the MelonMod base class with its logger and Harmony instance, the
// MelonInfo registration, and the loader's part that loads a mod assembly, creates the registered
// mod and starts it. Only the members the mod, the start and the tests use.
using System;
using System.Collections.Generic;
using System.Reflection;

namespace MelonLoader
{
    [AttributeUsage(AttributeTargets.Assembly)]
    public sealed class MelonInfoAttribute : Attribute
    {
        public MelonInfoAttribute(Type type, string name, string version, string author)
        {
            SystemType = type;
            Name = name;
        }

        public Type SystemType { get; }
        public string Name { get; }
    }

    public static class MelonLogger
    {
        public sealed class Instance
        {
            /// <summary>
            /// Writes the message as one line on standard output.
            /// </summary>
            public void Msg(string txt) => Console.WriteLine(txt);
        }
    }

    public abstract class MelonMod
    {
        public MelonLogger.Instance LoggerInstance { get; private set; }
        public HarmonyLib.Harmony HarmonyInstance { get; private set; }

        public virtual void OnInitializeMelon()
        {
        }

        public virtual void OnSceneWasLoaded(int buildIndex, string sceneName)
        {
        }

        public virtual void OnUpdate()
        {
        }

        /// <summary>
        /// Mods the loader has started, in load order.
        /// </summary>
        public static readonly List<MelonMod> RegisteredMelons = new List<MelonMod>();

        /// <summary>
        /// The loader's part: loads the assembly, creates the mod its MelonInfo names, gives it
        /// its logger and Harmony instance, and calls OnInitializeMelon.
        /// </summary>
        public static MelonMod Load(string assemblyPath)
        {
            Assembly assembly = Assembly.LoadFrom(assemblyPath);
            MelonInfoAttribute info = assembly.GetCustomAttribute<MelonInfoAttribute>()
                ?? throw new InvalidOperationException($"{assemblyPath} has no MelonInfo.");
            MelonMod mod = (MelonMod)Activator.CreateInstance(info.SystemType);
            mod.LoggerInstance = new MelonLogger.Instance();
            mod.HarmonyInstance = new HarmonyLib.Harmony(info.Name);
            RegisteredMelons.Add(mod);
            mod.OnInitializeMelon();
            return mod;
        }
    }
}
