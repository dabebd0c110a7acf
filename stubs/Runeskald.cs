/*
 * A plain stand-in for Runeskald (dalsalix.runeskald), written from the plug-in's calls: the mod
 * attribute and each plug-in's ConfigSync, which keeps the entries registered with it. Sending
 * the server's values to the clients is not rebuilt.
 */
using System;
using System.Collections.Generic;
using BepInEx;
using BepInEx.Configuration;

namespace Runeskald.Compat
{
    [AttributeUsage(AttributeTargets.Class)]
    public sealed class RuneskaldModAttribute : Attribute
    {
    }
}

namespace Runeskald.Sync
{
    public sealed class ConfigSync
    {
        private static readonly Dictionary<BaseUnityPlugin, ConfigSync> _byPlugin = new();
        private readonly List<ConfigEntryBase> _entries = new();

        public IReadOnlyList<ConfigEntryBase> Entries => _entries;

        /// <summary>
        /// Each plug-in has one ConfigSync, made on its first call.
        /// </summary>
        public static ConfigSync For(BaseUnityPlugin plugin)
        {
            if (!_byPlugin.TryGetValue(plugin, out ConfigSync sync))
            {
                sync = new ConfigSync();
                _byPlugin[plugin] = sync;
            }

            return sync;
        }

        public ConfigSync Add(ConfigEntryBase entry)
        {
            _entries.Add(entry);
            return this;
        }
    }
}
