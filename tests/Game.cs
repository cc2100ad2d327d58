using System;
using System.Collections.Generic;
using System.IO;
using HarmonyLib;
using UnityEngine;
using UnityEngine.TextCore.LowLevel;
using VelsaLix;
using Xunit;

// The plug-in's patches and tables are process-wide, so the tests run one at a time.
[assembly: CollectionBehavior(DisableTestParallelization = true)]

namespace VelsaLix.Tests
{
    /// <summary>Adds the plug-in once, as the mod loader does, with a font file in the OS fonts folder.</summary>
    internal static class Game
    {
        internal static readonly string FontPath;
        internal static readonly List<string> LoadedFaces = new List<string>();
        internal static string Log;

        static Game()
        {
            string home = Path.Combine(Path.GetTempPath(), Path.GetRandomFileName());
            Directory.CreateDirectory(Path.Combine(home, ".fonts"));
            Environment.SetEnvironmentVariable("HOME", home);
            File.WriteAllText(FontPath = Path.Combine(Environment.GetFolderPath(Environment.SpecialFolder.Fonts), "arial.ttf"), "");
            new Harmony("tests.fonts").Patch(AccessTools.Method(typeof(FontEngine), "LoadFontFace", new[] { typeof(string), typeof(int) }),
                postfix: new HarmonyMethod(typeof(Game), nameof(FaceLoaded)));
            AddPlugin();
        }

        internal static void AddPlugin() => Log = Capture(() => new GameObject("BepInEx_Manager").AddComponent<Plugin>());

        internal static string Capture(Action action)
        {
            TextWriter console = Console.Out;
            var log = new StringWriter();
            Console.SetOut(log);
            try { action(); }
            finally { Console.SetOut(console); }
            return log.ToString();
        }

        private static void FaceLoaded(string filePath) => LoadedFaces.Add(filePath);
    }
}
