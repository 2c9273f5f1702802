/*
 * Loads the plug-ins once per test run through the example's loader, as the loader does: a kept
 * game object gets the reconnect plug-in and the Plugin component, whose Awake binds the config and
 * applies the patches. The config folder and the PlayerPrefs file live in a temporary folder. Tests
 * share the patches and HandicapState.Instance, so none of them run in parallel.
 */
using System;
using System.IO;
using System.Linq;
using System.Text.RegularExpressions;
using BepInEx;
using HandicappedCompany.Example;
using UnityEngine;
using Xunit;

[assembly: CollectionBehavior(DisableTestParallelization = true)]

namespace HandicappedCompany.Tests
{
    internal static class PluginHost
    {
        public static readonly string Folder = Directory.CreateTempSubdirectory("handicapped-company-").FullName;

        private static readonly Lazy<(Plugin Plugin, string Log)> Loaded = new Lazy<(Plugin, string)>(() =>
        {
            Paths.ConfigPath = Path.Combine(Folder, "config");
            PlayerPrefs.FilePath = Path.Combine(Folder, "PlayerPrefs.txt");
            Plugin plugin = null;
            string log = Capture(() => plugin = HostLoader.LoadPlugins());
            return (plugin, log);
        });

        public static Plugin Plugin => Loaded.Value.Plugin;
        public static string LoadLog => Loaded.Value.Log;

        /// <summary>What the action printed: the stand-ins print what the game would show.</summary>
        public static string Capture(Action action)
        {
            TextWriter previous = Console.Out;
            var writer = new StringWriter();
            Console.SetOut(writer);
            try
            {
                action();
            }
            finally
            {
                Console.SetOut(previous);
            }
            return writer.ToString();
        }
    }
}

namespace HandicappedCompany.Tests
{
    /// <summary>
    /// A test played in a fresh example scene, in the ship phase, with the plug-in loaded. It puts
    /// back the config file, the handicap state and the scene when it ends.
    /// </summary>
    public abstract class RoundTest : IDisposable
    {
        protected const int Seed = 1234;
        protected const string RecordKey = "HandicappedCompany_RejoinState_v1";
        protected GameScene Scene;
        private readonly string _config;

        protected RoundTest()
        {
            _config = File.ReadAllText(PluginHost.Plugin.Config.ConfigFilePath);
            Scene = GameScene.Build(solo: false);
        }

        private static readonly System.Reflection.FieldInfo RngField = typeof(HandicapState).GetField(nameof(HandicapState.Rng));
        private static readonly Random SharedRng = State.Rng;

        protected static HandicapState State => HandicapState.Instance;

        /// <summary>From now on the shared generator draws this value, in [0, 1), every time.</summary>
        protected static void FixRandom(double value) => RngField.SetValue(State, new FixedRandom(value));

        /// <summary>Edits the config file as a user would: each "Key = value" replaces that key's line.</summary>
        protected static void SetConfig(params string[] lines)
        {
            string path = PluginHost.Plugin.Config.ConfigFilePath;
            string text = File.ReadAllText(path);
            foreach (string line in lines)
                text = Regex.Replace(text, "^" + line.Split(' ')[0] + " = .*$", line, RegexOptions.Multiline);
            File.WriteAllText(path, text);
        }

        protected static void OnlyEnable(HandicapType handicap) =>
            SetConfig(Enum.GetValues<HandicapType>().Skip(1).Select(h => $"{h} = {(h == handicap ? "true" : "false")}").ToArray());

        protected string Roll(int levelId = 0) => PluginHost.Capture(() => Scene.Round.GenerateNewLevelClientRpc(Seed, levelId));

        protected string Play(float seconds) => PluginHost.Capture(() =>
        {
            for (float played = 0f; played < seconds - 0.01f; played += 0.02f)
                HostLoop.Frame(0.02f);
        });

        protected void Land()
        {
            Scene.Start.inShipPhase = false;
            Scene.Start.shipHasLanded = true;
            Scene.Day.currentDayTimeStarted = true;
        }

        /// <summary>Quits mid-round and comes back to a new scene with the ship landed on that seed and level.</summary>
        protected void Reconnect(int seed = Seed, int levelId = 0)
        {
            UnityEngine.Object.DestroyImmediate(Scene.Round);
            HostLoop.UnloadScene();
            Scene = GameScene.Build(solo: false);
            Scene.Start.randomMapSeed = seed;
            Scene.Start.currentLevelID = levelId;
            Scene.Start.currentLevel = Scene.Round.currentLevel = Scene.Start.levels[levelId];
            Land();
        }

        public virtual void Dispose()
        {
            RngField.SetValue(State, SharedRng);
            File.WriteAllText(PluginHost.Plugin.Config.ConfigFilePath, _config);
            State.ReloadConfig();
            State.ResetHandicap();
            State.NeedsHudRevealAfterRound = false;
            HostLoop.UnloadScene();
        }

        private sealed class FixedRandom : Random
        {
            private readonly double _value;

            public FixedRandom(double value)
            {
                _value = value;
            }

            protected override double Sample() => _value;
        }
    }
}
