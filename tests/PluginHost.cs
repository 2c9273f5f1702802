/*
 * Loads the plug-ins once per test run through the example's loader, as the loader does: a kept
 * game object gets the reconnect plug-in and the Plugin component, whose Awake binds the config and
 * applies the patches. The config folder and the PlayerPrefs file live in a temporary folder. Tests
 * share the patches and HandicapState.Instance, so none of them run in parallel.
 */
using System;
using System.IO;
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
