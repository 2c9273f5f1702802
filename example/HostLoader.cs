/*
 * The loader's part of the host: the plug-ins go on one kept game object, as the loader puts
 * them, so each one's Awake runs, and each is registered in the plug-in registry under its GUID.
 */
using System;
using System.Reflection;
using BepInEx;
using BepInEx.Bootstrap;
using HandicappedCompany;
using MidMatchReconnect;
using UnityEngine;

namespace HandicappedCompany.Example
{
    public static class HostLoader
    {
        public static Plugin LoadPlugins()
        {
            var manager = new GameObject("BepInEx_Manager");
            UnityEngine.Object.DontDestroyOnLoad(manager);
            Load(manager, typeof(MidMatchReconnectPlugin));
            return (Plugin)Load(manager, typeof(Plugin));
        }

        private static BaseUnityPlugin Load(GameObject manager, Type pluginType)
        {
            var plugin = (BaseUnityPlugin)manager.AddComponent(pluginType);
            Chainloader.PluginInfos[pluginType.GetCustomAttribute<BepInPlugin>().GUID] = new PluginInfo { Instance = plugin };
            return plugin;
        }
    }
}
