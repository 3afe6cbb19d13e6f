/*
 * Example host: does the loader's part for the plug-in in the stand-in world. It writes the dev
 * settings into the plug-in's config file, creates the plug-in, calls Awake, then runs frames
 * (time, game tick, Update) until devcmd.txt holds a "quit" line, Ctrl-C, or the frame limit, and
 * calls OnDestroy. Usage: Example <run-dir> [frames] [--md]
 */
using System;
using System.IO;
using System.Linq;
using System.Reflection;
using System.Threading;

namespace DispenserEverywhere.Example
{
    public static class Program
    {
        public static int Main(string[] args)
        {
            string runDir = Path.GetFullPath(args.Length > 0 && !args[0].StartsWith("--") ? args[0] : "run");
            int frames = args.Skip(1).Where(a => int.TryParse(a, out _)).Select(int.Parse).DefaultIfEmpty(0).First();
            StandInWorld.Build(runDir);
            if (args.Contains("--md")) StandInWorld.AddMultipleDelivery();
            WriteDevSettings(runDir);

            var plugin = new Plugin();
            Call(plugin, "Awake");
            bool stop = false;
            Console.CancelKeyPress += (s, e) => { e.Cancel = true; stop = true; };
            float nextQuitCheck = 0f;
            for (int frame = 0; !stop && (frames <= 0 || frame < frames); frame++)
            {
                GameMain.gameTick++;
                GameMain.data.GameTick(GameMain.gameTick);
                Call(plugin, "Update");
                // Checked on the same one-second clock the dev harness polls on, after its poll.
                if (UnityEngine.Time.unscaledTime >= nextQuitCheck)
                {
                    nextQuitCheck = UnityEngine.Time.unscaledTime + 1f;
                    string cmd = Path.Combine(runDir, "devcmd.txt");
                    stop = File.Exists(cmd) && File.ReadAllLines(cmd).Any(l => l.Trim() == "quit");
                }
                UnityEngine.Time.unscaledTime += 1f / 60f;
                Thread.Sleep(frames > 0 ? 0 : 15);
            }
            Call(plugin, "OnDestroy");
            Console.WriteLine("[Example] OnDestroy done, patches left on PlanetFactory.PickFromStorage: "
                + (HarmonyLib.Harmony.GetPatchInfo(typeof(PlanetFactory).GetMethod("PickFromStorage"))?.Prefixes.Count ?? 0));
            return 0;
        }

        /// <summary>Calls one of the plug-in's Unity messages, as the engine does.</summary>
        public static void Call(Plugin plugin, string message) =>
            typeof(Plugin).GetMethod(message, BindingFlags.Instance | BindingFlags.NonPublic).Invoke(plugin, null);

        /// <summary>Turns the dev command channel on and points it at the run directory.</summary>
        public static void WriteDevSettings(string runDir)
        {
            string path = Path.Combine(BepInEx.Paths.ConfigPath, Plugin.Guid + ".cfg");
            Directory.CreateDirectory(BepInEx.Paths.ConfigPath);
            var lines = File.Exists(path)
                ? File.ReadAllLines(path).Where(l => !l.TrimStart().StartsWith("EnableDevConsole") && !l.TrimStart().StartsWith("DevCommandDir")).ToList()
                : new System.Collections.Generic.List<string>();
            lines.Add("[Dev]");
            lines.Add("EnableDevConsole = true");
            lines.Add("DevCommandDir = " + runDir);
            File.WriteAllLines(path, lines);
        }
    }
}
