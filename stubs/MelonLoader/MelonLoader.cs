// Stand-in for MelonLoader, the mod loader that runs YujiMod inside the game: the mod base class,
// its console logger, the MelonInfo registration and the loader's part that reads it. The real
// loader is not to be had here.
using System;
using System.Collections.Generic;
using System.Reflection;
using System.Runtime.CompilerServices;

namespace MelonLoader
{
    [AttributeUsage(AttributeTargets.Assembly)]
    public class MelonInfoAttribute : Attribute
    {
        public readonly Type SystemType;
        public readonly string Name;

        public MelonInfoAttribute(Type type, string name, string version, string author)
        {
            SystemType = type;
            Name = name;
        }
    }

    public class MelonMod
    {
        public MelonLogger.Instance LoggerInstance { get; internal set; }
        public virtual void OnInitializeMelon() { }
        public virtual void OnUpdate() { }
    }

    public static class MelonLogger
    {
        // The static Msg writes under the name of the mod whose assembly calls it.
        internal static readonly Dictionary<Assembly, string> modNames = new Dictionary<Assembly, string>();

        [MethodImpl(MethodImplOptions.NoInlining)]
        public static void Msg(string txt)
        {
            Write(modNames.GetValueOrDefault(Assembly.GetCallingAssembly(), "?"), txt);
        }

        private static void Write(string section, string txt)
        {
            Console.WriteLine("[" + section + "] " + txt);
        }

        public class Instance
        {
            private readonly string section;
            public Instance(string name) { section = name; }
            public void Msg(string txt) { Write(section, txt); }
            public void Warning(string txt) { Write(section, "[Warning] " + txt); }
            public void Error(string txt) { Write(section, "[Error] " + txt); }
        }
    }

    /// <summary>
    /// The loader's part: it loads a mod by its assembly's MelonInfo, then updates it every frame.
    /// </summary>
    public class Loader
    {
        private readonly List<MelonMod> mods = new List<MelonMod>();

        public void Load(Assembly asm)
        {
            MelonInfoAttribute info = asm.GetCustomAttribute<MelonInfoAttribute>();
            if (info == null) throw new InvalidOperationException(asm.GetName().Name + " has no MelonInfo");
            MelonMod mod = (MelonMod)Activator.CreateInstance(info.SystemType);
            mod.LoggerInstance = new MelonLogger.Instance(info.Name);
            MelonLogger.modNames[asm] = info.Name;
            mods.Add(mod);
            mod.OnInitializeMelon();
        }

        public void Update()
        {
            foreach (MelonMod m in mods) m.OnUpdate();
        }
    }
}
