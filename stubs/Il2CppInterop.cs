// Stand-in for Il2CppInterop, which lets BepInEx plug-ins use the IL2CPP game's types: the type
// registry that a behaviour must be in before it is added to a game object, and TryCast.
using System;
using System.Collections.Generic;

namespace Il2CppInterop.Runtime.InteropTypes
{
    public class Il2CppObjectBase
    {
        public T? TryCast<T>() where T : Il2CppObjectBase => this as T;
    }
}

namespace Il2CppInterop.Runtime.Injection
{
    public static class ClassInjector
    {
        private static readonly HashSet<Type> s_registered = new();

        /// <summary>
        /// This only records the type. Il2CppInterop also builds an IL2CPP class for it.
        /// </summary>
        public static void RegisterTypeInIl2Cpp<T>() => s_registered.Add(typeof(T));

        internal static bool IsRegistered(Type type) => s_registered.Contains(type);
    }
}
