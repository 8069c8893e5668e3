// Stand-in for MelonLoader, the mod loader, which can't be had here: the members the mod calls,
// and the loader's own part (MelonHost) that finds the mod, patches it, starts it and drives its
// scenes and frames, as MelonLoader does inside the game.
using System;
using System.Collections;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using System.Reflection;
using HarmonyLib;
using Tomlet;
using Tomlet.Models;
using UnityEngine;
using UnityEngine.InputSystem;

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

    public abstract class MelonMod
    {
        public MelonLogger.Instance LoggerInstance { get; internal set; }
        public virtual void OnInitializeMelon() { }
        public virtual void OnSceneWasInitialized(int buildIndex, string sceneName) { }
        public virtual void OnSceneWasUnloaded(int buildIndex, string sceneName) { }
        public virtual void OnUpdate() { }
    }

    public static class MelonLogger
    {
        // One console line each, with the mod's name and the level.
        public class Instance
        {
            readonly string _name;
            public Instance(string name) { _name = name; }
            public void Msg(string text) => Console.WriteLine($"[{_name}] {text}");
            public void Warning(string text) => Console.WriteLine($"[{_name}] [Warning] {text}");
            public void Error(string text) => Console.WriteLine($"[{_name}] [Error] {text}");
        }
    }

    public static class MelonPreferences
    {
        internal static readonly string FilePath = Path.Combine("UserData", "MelonPreferences.cfg");
        internal static readonly List<MelonPreferences_Category> Categories = new();

        public static MelonPreferences_Category CreateCategory(string identifier, string displayName)
        {
            var category = new MelonPreferences_Category(identifier);
            Categories.Add(category);
            return category;
        }

        // The file as it is now: one table per category id, one key per entry id.
        internal static TomlDocument Read()
            => File.Exists(FilePath) ? TomlParser.ParseFile(FilePath) : TomlDocument.CreateEmpty();
    }

    public class MelonPreferences_Category
    {
        readonly string _id;
        readonly List<(string Id, Func<TomlValue> Value)> _entries = new();

        internal MelonPreferences_Category(string identifier) { _id = identifier; }

        // The file's value when it has one, else the default.
        public MelonPreferences_Entry<T> CreateEntry<T>(string identifier, T default_value, string display_name, string description)
        {
            var entry = new MelonPreferences_Entry<T> { Value = default_value };
            if (MelonPreferences.Read().Entries.GetValueOrDefault(_id) is TomlTable table && table.TryGetValue(identifier, out var saved))
                entry.Value = TomletMain.To<T>(saved);
            _entries.Add((identifier, () => TomletMain.ValueFrom(entry.Value)));
            return entry;
        }

        // Writes this category's entries and leaves the rest of the file as it was.
        public void SaveToFile(bool printmsg = true)
        {
            var document = MelonPreferences.Read();
            var table = document.Entries.GetValueOrDefault(_id) as TomlTable ?? new TomlTable();
            foreach (var (id, value) in _entries) table.Entries[id] = value();
            document.Entries[_id] = table;
            // One [table] per category, as MelonLoader writes it.
            foreach (var category in document.Entries.Values.OfType<TomlTable>()) category.ForceNoInline = true;
            Directory.CreateDirectory(Path.GetDirectoryName(MelonPreferences.FilePath));
            File.WriteAllText(MelonPreferences.FilePath, document.SerializedValue);
        }
    }

    public class MelonPreferences_Entry<T>
    {
        public T Value { get; set; }
    }

    public static class MelonCoroutines
    {
        static readonly List<(IEnumerator Routine, float Due)> Running = new();

        public static object Start(IEnumerator routine)
        {
            Step(routine);
            return routine;
        }

        // Runs the routine to its next yield: a WaitForSeconds waits that long in game time,
        // anything else one frame.
        static void Step(IEnumerator routine)
        {
            if (routine.MoveNext())
                Running.Add((routine, routine.Current is WaitForSeconds wait ? Time.time + wait.Seconds : Time.time));
        }

        internal static void RunDue()
        {
            var waiting = new List<(IEnumerator Routine, float Due)>(Running);
            Running.Clear();
            foreach (var (routine, due) in waiting)
                if (due <= Time.time) Step(routine);
                else Running.Add((routine, due));
        }
    }

    // MelonLoader's own part, for the host: one mod, loaded before any game object exists.
    public static class MelonHost
    {
        static MelonMod _mod;

        // Finds the mod through its MelonInfo, gives it its logger, applies its assembly's
        // Harmony patches and initializes it.
        public static MelonMod Load(Assembly assembly)
        {
            var info = assembly.GetCustomAttribute<MelonInfoAttribute>();
            _mod = (MelonMod)Activator.CreateInstance(info.SystemType);
            _mod.LoggerInstance = new MelonLogger.Instance(info.Name);
            new Harmony(info.Name).PatchAll(assembly);
            _mod.OnInitializeMelon();
            return _mod;
        }

        public static void SceneLoaded(string sceneName) => _mod.OnSceneWasInitialized(1, sceneName);
        public static void SceneUnloaded(string sceneName) => _mod.OnSceneWasUnloaded(1, sceneName);

        public static void Frame(float seconds)
        {
            Time.time += seconds;
            Time.unscaledTime += seconds;
            MelonCoroutines.RunDue();
            _mod.OnUpdate();
            Keyboard.current.f9Key.wasPressedThisFrame = false;
        }

        // MelonLoader saves every category at quit.
        public static void Quit()
        {
            foreach (var category in MelonPreferences.Categories) category.SaveToFile(false);
        }
    }
}
