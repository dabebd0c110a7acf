/*
 * Harmony patches mark when the game is producing drops from a mined rock and rewrite only those
 * drop lists. The prefixes on MineRock.RPC_Hit, MineRock5.DamageArea and
 * DropOnDestroyed.OnDestroyed (obsidian veins only) open a per-thread scope that records the
 * rock's DropTable. The postfix on DropTable.GetDropList converts a result only when its table is
 * that scoped table, so lists from every other table stay untouched. Each prefix saves the
 * previous scope in a DropScopeState that Harmony passes to the matching finalizer, which restores
 * it even when the game method throws, so scopes can nest. Config entries are bound and registered
 * with ConfigSync in Awake, before patching, and are re-read on every conversion.
 */
using System;
using System.Collections.Generic;
using System.Globalization;
using System.Reflection;
using BepInEx;
using BepInEx.Configuration;
using BepInEx.Logging;
using HarmonyLib;
using Runeskald.Compat;
using Runeskald.Sync;
using UnityEngine;

namespace HereComesTheVein;

[BepInPlugin(PluginGuid, PluginName, PluginVersion)]
[BepInDependency(RuneskaldGuid, RuneskaldMinVersion)]
[RuneskaldMod]
public sealed class HereComesTheVeinPlugin : BaseUnityPlugin
{
    public const string PluginGuid = "dalsalix.herecomesthevein";
    public const string PluginName = "HereComesTheVein";
    public const string PluginVersion = "1.3.0";
    public const string RuneskaldGuid = "dalsalix.runeskald";
    public const string RuneskaldMinVersion = "0.2.4";

    /// <summary>
    /// Matched against the destroyed object's GameObject name through IsItem, so a "(Clone)" suffix
    /// and letter case do not matter.
    /// </summary>
    internal const string ObsidianVeinPrefabName = "MineRock_Obsidian";
    /// <summary>
    /// These defaults serve both as the config defaults and as fallbacks in Chance, BonusMin and
    /// BonusMax when an entry is still unbound.
    /// </summary>
    internal const float DefaultIronOreReplacementChance = 0.20f;
    internal const float DefaultObsidianIronOreReplacementChance = 0.20f;
    internal const float DefaultObsidianVeinBonusIronChance = 0.20f;
    internal const int DefaultObsidianVeinBonusIronMin = 1;
    internal const int DefaultObsidianVeinBonusIronMax = 3;
    internal const float DefaultSurtlingCoreReplacementChance = 0.01f;
    internal const float DefaultCoalReplacementChance = 0.10f;
    internal const float DefaultTinOreReplacementChance = 0.05f;

    private static ConfigEntry<bool> _enabled;
    private static ConfigEntry<float> _ironOreChance;
    private static ConfigEntry<float> _obsidianIronOreChance;
    private static ConfigEntry<float> _obsidianVeinBonusChance;
    private static ConfigEntry<int> _obsidianVeinBonusMin;
    private static ConfigEntry<int> _obsidianVeinBonusMax;
    private static ConfigEntry<float> _surtlingCoreChance;
    private static ConfigEntry<float> _coalChance;
    private static ConfigEntry<float> _tinOreChance;

    /// <summary>
    /// Thread-static, so each thread has its own current scope and starts with null and false.
    /// These fields have no initializers, which a thread-static field would only run on one thread.
    /// </summary>
    [ThreadStatic]
    private static DropTable _activeMiningDropTable;
    [ThreadStatic]
    private static bool _activeObsidianVeinBonusPending;
    internal static ManualLogSource ModLog;

    /// <summary>
    /// Replacement prefabs are resolved from ObjectDB on first use and kept. The matching warned
    /// flag limits each missing prefab to a single warning.
    /// </summary>
    private static GameObject _ironOrePrefab;
    private static GameObject _surtlingCorePrefab;
    private static GameObject _coalPrefab;
    private static bool _warnedMissingCoal;
    private static GameObject _tinOrePrefab;
    private static bool _warnedMissingTinOre;
    private static bool _warnedMissingIronOre;
    private static bool _warnedMissingSurtlingCore;
    private Harmony _harmony;

    /// <summary>
    /// The logger is stored first because ConvertMiningDrops and ResolvePrefab log through ModLog.
    /// Config is bound before patching, so the first converted drop already reads bound entries.
    /// </summary>
    private void Awake()
    {
        ModLog = Logger;
        BindConfig();

        _harmony = new Harmony(PluginGuid);
        // PatchAll applies every [HarmonyPatch] class in this assembly. A TargetMethod that throws
        // MissingMethodException makes patching fail rather than attach to a changed game method.
        _harmony.PatchAll(typeof(HereComesTheVeinPlugin).Assembly);
        Logger.LogInfo(
            $"HereComesTheVein {PluginVersion} loaded. From vanilla rock mining, each CopperOre result has a {Percent(_ironOreChance.Value)} chance to become IronOre, " +
            $"each Obsidian result from obsidian veins a {Percent(_obsidianIronOreChance.Value)} chance to become IronOre (plus a {Percent(_obsidianVeinBonusChance.Value)} chance per destroyed obsidian vein of {BonusRangeText()} bonus IronOre), and each Stone result a " +
            $"{Percent(_surtlingCoreChance.Value)} chance to become SurtlingCore, {Percent(_coalChance.Value)} Coal or {Percent(_tinOreChance.Value)} TinOre, " +
            $"one-for-one after Valheim generates the final drop list; enabled={_enabled.Value}; on a server the server's values are used; runtime=" +
            $"{(Application.isBatchMode ? "dedicated-server" : "client")}.");
    }

    private void BindConfig()
    {
        _enabled = Config.Bind(
            "General",
            "Enabled",
            true,
            "Turn the mining drop changes on or off. On a server the server's value is used for every player.");

        // AcceptableValueRange limits the value to 0-1 in the config system. Chance still clamps
        // on every read, so out-of-range values never reach the rolls.
        _ironOreChance = Config.Bind(
            "Chances",
            "CopperToIronChance",
            DefaultIronOreReplacementChance,
            new ConfigDescription(
                "Chance (0-1) that each mined CopperOre becomes IronOre. On a server the server's value is used for every player.",
                new AcceptableValueRange<float>(0f, 1f)));

        _obsidianIronOreChance = Config.Bind(
            "Chances",
            "ObsidianToIronChance",
            DefaultObsidianIronOreReplacementChance,
            new ConfigDescription(
                "Chance (0-1) that each Obsidian from a mined obsidian vein becomes IronOre. On a server the server's value is used for every player.",
                new AcceptableValueRange<float>(0f, 1f)));

        _obsidianVeinBonusChance = Config.Bind(
            "Chances",
            "ObsidianVeinBonusChance",
            DefaultObsidianVeinBonusIronChance,
            new ConfigDescription(
                "Chance (0-1) that a destroyed obsidian vein adds bonus IronOre. On a server the server's value is used for every player.",
                new AcceptableValueRange<float>(0f, 1f)));

        _obsidianVeinBonusMin = Config.Bind(
            "Chances",
            "ObsidianVeinBonusMin",
            DefaultObsidianVeinBonusIronMin,
            new ConfigDescription(
                "Fewest bonus IronOre from one obsidian vein bonus. On a server the server's value is used for every player.",
                new AcceptableValueRange<int>(0, 20)));

        // With min 3 and max 1, BonusMax returns 3, so every bonus gives exactly 3.
        _obsidianVeinBonusMax = Config.Bind(
            "Chances",
            "ObsidianVeinBonusMax",
            DefaultObsidianVeinBonusIronMax,
            new ConfigDescription(
                "Most bonus IronOre from one obsidian vein bonus (a value below the minimum counts as the minimum). On a server the server's value is used for every player.",
                new AcceptableValueRange<int>(0, 20)));

        _surtlingCoreChance = Config.Bind(
            "Chances",
            "StoneToSurtlingCoreChance",
            DefaultSurtlingCoreReplacementChance,
            new ConfigDescription(
                "Chance (0-1) that each mined Stone becomes a SurtlingCore. The three stone chances are rolled in order (core, coal, tin) from one roll. On a server the server's value is used for every player.",
                new AcceptableValueRange<float>(0f, 1f)));

        _coalChance = Config.Bind(
            "Chances",
            "StoneToCoalChance",
            DefaultCoalReplacementChance,
            new ConfigDescription(
                "Chance (0-1) that each mined Stone becomes Coal. On a server the server's value is used for every player.",
                new AcceptableValueRange<float>(0f, 1f)));

        _tinOreChance = Config.Bind(
            "Chances",
            "StoneToTinOreChance",
            DefaultTinOreReplacementChance,
            new ConfigDescription(
                "Chance (0-1) that each mined Stone becomes TinOre. On a server the server's value is used for every player.",
                new AcceptableValueRange<float>(0f, 1f)));

        // All nine entries are registered with ConfigSync. Any new setting that should follow the
        // server must also be added to this chain.
        ConfigSync.For(this)
            .Add(_enabled)
            .Add(_ironOreChance)
            .Add(_obsidianIronOreChance)
            .Add(_obsidianVeinBonusChance)
            .Add(_obsidianVeinBonusMin)
            .Add(_obsidianVeinBonusMax)
            .Add(_surtlingCoreChance)
            .Add(_coalChance)
            .Add(_tinOreChance);
    }

    /// <summary>
    /// Produces "20%" for 0.2 and "1.5%" for 0.015. The invariant culture keeps the decimal point
    /// the same in every locale.
    /// </summary>
    private static string Percent(float chance)
    {
        return (chance * 100f).ToString("0.##", CultureInfo.InvariantCulture) + "%";
    }

    private static int BonusMin()
    {
        // Negative values are raised to 0, so a bonus can never remove drops.
        return _obsidianVeinBonusMin == null ? DefaultObsidianVeinBonusIronMin : Math.Max(0, _obsidianVeinBonusMin.Value);
    }

    /// <summary>
    /// Never returns less than BonusMin, which keeps Random.Range below from getting an inverted
    /// range.
    /// </summary>
    private static int BonusMax()
    {
        int configured = _obsidianVeinBonusMax == null ? DefaultObsidianVeinBonusIronMax : _obsidianVeinBonusMax.Value;
        return Math.Max(BonusMin(), configured);
    }

    private static string BonusRangeText()
    {
        // Produces "1-3" by default, or a single number such as "2" when min and max are equal.
        return BonusMin() == BonusMax() ? BonusMin().ToString() : BonusMin() + "-" + BonusMax();
    }

    private static float Chance(ConfigEntry<float> entry, float fallback)
    {
        // Clamp01 also covers values that bypassed the acceptable range. For example, 1.5 becomes
        // 1 and -0.2 becomes 0.
        return Mathf.Clamp01(entry == null ? fallback : entry.Value);
    }

    private void OnDestroy()
    {
        // Removes only the patches registered under this plugin's Harmony id. The null check
        // covers an Awake that never reached the Harmony constructor.
        _harmony?.UnpatchSelf();
    }

    /// <summary>
    /// The previous table and bonus flag are captured even for a null table. In that case Entered
    /// stays false, so ExitMiningDropScope does nothing and any outer scope stays active.
    /// </summary>
    internal static DropScopeState EnterMiningDropScope(DropTable dropTable, bool obsidianVein = false)
    {
        DropScopeState state = new()
        {
            Entered = false,
            PreviousDropTable = _activeMiningDropTable,
            PreviousObsidianVeinBonusPending = _activeObsidianVeinBonusPending
        };

        if (dropTable == null)
        {
            return state;
        }

        // The new table replaces any outer one until exit. GetDropList calls on the outer table
        // inside this call are therefore not converted.
        _activeMiningDropTable = dropTable;
        _activeObsidianVeinBonusPending = obsidianVein;
        state.Entered = true;
        return state;
    }

    /// <summary>
    /// Restores exactly the values saved on entry, so leaving an inner scope reactivates the outer
    /// rock's table and bonus flag.
    /// </summary>
    internal static void ExitMiningDropScope(DropScopeState state)
    {
        if (!state.Entered)
        {
            return;
        }

        _activeMiningDropTable = state.PreviousDropTable;
        _activeObsidianVeinBonusPending = state.PreviousObsidianVeinBonusPending;
    }

    internal static void ConvertMiningDrops(DropTable dropTable, List<GameObject> drops)
    {
        // The check compares references, so only a list produced by the scoped table instance is
        // converted. An equal but different DropTable, or a call outside any scope, is ignored.
        if (dropTable == null || dropTable != _activeMiningDropTable || drops == null)
        {
            return;
        }

        if (_enabled != null && !_enabled.Value)
        {
            // Skip all work while disabled. The pending bonus flag is still consumed so
            // it cannot leak past this drop table and apply to an unrelated rock.
            _activeObsidianVeinBonusPending = false;
            return;
        }

        int copperReplaced = 0;
        int obsidianReplaced = 0;
        int surtlingReplaced = 0;
        int coalReplaced = 0;
        int tinReplaced = 0;

        // Chances are read once per list, so every drop in one list uses the same values even if
        // config syncs mid-call.
        float ironChance = Chance(_ironOreChance, DefaultIronOreReplacementChance);
        float obsidianChance = Chance(_obsidianIronOreChance, DefaultObsidianIronOreReplacementChance);
        float surtlingChance = Chance(_surtlingCoreChance, DefaultSurtlingCoreReplacementChance);
        float coalChance = Chance(_coalChance, DefaultCoalReplacementChance);
        float tinChance = Chance(_tinOreChance, DefaultTinOreReplacementChance);
        // Items are replaced by index, so the list keeps its length and conversion is one-for-one.
        // Bonus iron is appended only after the loop, so it is never re-rolled.
        for (int i = 0; i < drops.Count; i++)
        {
            GameObject drop = drops[i];
            if (IsItem(drop, "CopperOre"))
            {
                // A roll below the chance replaces the drop. At 0.2, a roll of 0.15 becomes
                // IronOre and a roll of 0.2 or more keeps the CopperOre. A chance of 0 never
                // replaces.
                if (UnityEngine.Random.value >= ironChance)
                {
                    continue;
                }

                // When IronOre cannot be resolved, the drop keeps its original item and is not
                // counted.
                GameObject ironOre = ResolvePrefab("IronOre", ref _ironOrePrefab, ref _warnedMissingIronOre);
                if (ironOre != null)
                {
                    drops[i] = ironOre;
                    copperReplaced++;
                }
            }
            else if (IsItem(drop, "Obsidian"))
            {
                if (UnityEngine.Random.value >= obsidianChance)
                {
                    continue;
                }

                GameObject ironOre = ResolvePrefab("IronOre", ref _ironOrePrefab, ref _warnedMissingIronOre);
                if (ironOre != null)
                {
                    drops[i] = ironOre;
                    obsidianReplaced++;
                }
            }
            else if (IsItem(drop, "Stone"))
            {
                // One roll is checked against cumulative thresholds, so a Stone becomes at most
                // one item. With defaults 0.01, 0.10 and 0.05, a roll below 0.01 gives
                // SurtlingCore, below 0.11 Coal, below 0.16 TinOre, and anything else stays Stone.
                // If the chances sum past 1, the later ones shrink; with core 0.6 and coal 0.6,
                // TinOre never occurs.
                float roll = UnityEngine.Random.value;
                if (roll < surtlingChance)
                {
                    GameObject surtlingCore = ResolvePrefab("SurtlingCore", ref _surtlingCorePrefab, ref _warnedMissingSurtlingCore);
                    if (surtlingCore != null)
                    {
                        drops[i] = surtlingCore;
                        surtlingReplaced++;
                    }
                }
                else if (roll < surtlingChance + coalChance)
                {
                    GameObject coal = ResolvePrefab("Coal", ref _coalPrefab, ref _warnedMissingCoal);
                    if (coal != null)
                    {
                        drops[i] = coal;
                        coalReplaced++;
                    }
                }
                else if (roll < surtlingChance + coalChance + tinChance)
                {
                    GameObject tinOre = ResolvePrefab("TinOre", ref _tinOrePrefab, ref _warnedMissingTinOre);
                    if (tinOre != null)
                    {
                        drops[i] = tinOre;
                        tinReplaced++;
                    }
                }
            }
        }

        int obsidianBonus = 0;
        // The flag is cleared before rolling, so a scope gets at most one bonus roll even if its
        // table produces several lists. A failed roll or a missing prefab also uses up the bonus.
        if (_activeObsidianVeinBonusPending)
        {
            _activeObsidianVeinBonusPending = false;
            if (UnityEngine.Random.value < Chance(_obsidianVeinBonusChance, DefaultObsidianVeinBonusIronChance))
            {
                GameObject ironOre = ResolvePrefab("IronOre", ref _ironOrePrefab, ref _warnedMissingIronOre);
                if (ironOre != null)
                {
                    // The int overload of Random.Range excludes its maximum, hence the +1. Min 1
                    // and max 3 give 1, 2 or 3 items, and min 0 can add nothing.
                    int bonusCount = UnityEngine.Random.Range(BonusMin(), BonusMax() + 1);
                    for (int i = 0; i < bonusCount; i++)
                    {
                        drops.Add(ironOre);
                    }

                    obsidianBonus = bonusCount;
                }
            }
        }

        // Logs at debug level only when something changed, so unchanged mining adds no log lines.
        if (copperReplaced > 0 || obsidianReplaced > 0 || obsidianBonus > 0 || surtlingReplaced > 0 || coalReplaced > 0 || tinReplaced > 0)
        {
            ModLog?.LogDebug(
                $"Substituted {copperReplaced} CopperOre drop(s) with IronOre ({Percent(ironChance)}), " +
                $"{obsidianReplaced} Obsidian drop(s) with IronOre ({Percent(obsidianChance)}), " +
                $"added {obsidianBonus} bonus IronOre from an obsidian vein, " +
                $"{surtlingReplaced} Stone drop(s) with SurtlingCore ({Percent(surtlingChance)}), " +
                $"{coalReplaced} Stone drop(s) with Coal ({Percent(coalChance)}) and " +
                $"{tinReplaced} Stone drop(s) with TinOre ({Percent(tinChance)}).");
        }
    }

    /// <summary>
    /// A cached prefab is returned directly. With no ObjectDB yet, null is returned without caching
    /// or warning, so a later call tries again.
    /// </summary>
    private static GameObject ResolvePrefab(string prefabName, ref GameObject cached, ref bool warned)
    {
        if (cached != null)
        {
            return cached;
        }

        if (ObjectDB.instance == null)
        {
            return null;
        }

        cached = ObjectDB.instance.GetItemPrefab(prefabName);
        // A failed lookup leaves the cache null, so later calls query ObjectDB again but do not
        // warn again.
        if (cached == null && !warned)
        {
            warned = true;
            // A missing prefab only fails soft, leaving the drop unchanged.
            ModLog?.LogWarning($"ObjectDB could not resolve {prefabName}; those drops were left unchanged.");
        }

        return cached;
    }

    /// <summary>
    /// Compares names case-insensitively after stripping one trailing "(Clone)", so
    /// "copperore(Clone)" matches "CopperOre". A null object never matches, and a null name counts
    /// as empty.
    /// </summary>
    internal static bool IsItem(GameObject item, string prefabName)
    {
        if (item == null)
        {
            return false;
        }

        string actual = item.name ?? string.Empty;
        const string cloneSuffix = "(Clone)";
        if (actual.EndsWith(cloneSuffix, StringComparison.Ordinal))
        {
            actual = actual.Substring(0, actual.Length - cloneSuffix.Length);
        }

        return string.Equals(actual, prefabName, StringComparison.OrdinalIgnoreCase);
    }

    /// <summary>
    /// Carries the scope a prefix replaced to its finalizer through Harmony's __state. Entered
    /// tells the finalizer whether there is anything to restore.
    /// </summary>
    internal struct DropScopeState
    {
        internal bool Entered;
        internal DropTable PreviousDropTable;
        internal bool PreviousObsidianVeinBonusPending;
    }
}

[HarmonyPatch]
internal static class CopperDropListPatch
{
    /// <summary>
    /// Selects the parameterless GetDropList and checks that it returns List&lt;GameObject&gt;, so
    /// the Postfix's __result parameter matches the real return type.
    /// </summary>
    private static MethodBase TargetMethod()
    {
        MethodInfo method = AccessTools.Method(typeof(DropTable), nameof(DropTable.GetDropList), Type.EmptyTypes);
        if (method == null || method.ReturnType != typeof(List<GameObject>))
        {
            throw new MissingMethodException("Current Valheim DropTable.GetDropList() contract was not found.");
        }

        return method;
    }

    [HarmonyPostfix]
    private static void Postfix(DropTable __instance, List<GameObject> __result)
    {
        // __result is the list the game receives, so changes made to it in place become the actual
        // drops.
        HereComesTheVeinPlugin.ConvertMiningDrops(__instance, __result);
    }
}

[HarmonyPatch]
internal static class MineRockDropScopePatch
{
    private static MethodBase TargetMethod()
    {
        MethodInfo method = AccessTools.Method(
            typeof(MineRock),
            nameof(MineRock.RPC_Hit),
            new[] { typeof(long), typeof(HitData), typeof(int) });
        if (method == null || method.ReturnType != typeof(void))
        {
            throw new MissingMethodException(
                "Current Valheim MineRock.RPC_Hit(long, HitData, int) contract was not found.");
        }

        return method;
    }

    /// <summary>
    /// Harmony hands the __state set here to the Finalizer of the same call. A null rock or a null
    /// m_dropItems leaves the scope unentered.
    /// </summary>
    private static void Prefix(MineRock __instance, ref HereComesTheVeinPlugin.DropScopeState __state)
    {
        __state = HereComesTheVeinPlugin.EnterMiningDropScope(__instance == null ? null : __instance.m_dropItems);
    }

    /// <summary>
    /// Finalizers run whether or not RPC_Hit throws, so the scope is always restored. Returning
    /// __exception lets any original exception continue unchanged.
    /// </summary>
    private static Exception Finalizer(Exception __exception, HereComesTheVeinPlugin.DropScopeState __state)
    {
        HereComesTheVeinPlugin.ExitMiningDropScope(__state);
        return __exception;
    }
}

[HarmonyPatch]
internal static class ObsidianVeinDropScopePatch
{
    private static MethodBase TargetMethod()
    {
        MethodInfo method = AccessTools.Method(
            typeof(DropOnDestroyed),
            nameof(DropOnDestroyed.OnDestroyed),
            Type.EmptyTypes);
        if (method == null || method.ReturnType != typeof(void))
        {
            throw new MissingMethodException(
                "Current Valheim DropOnDestroyed.OnDestroyed() contract was not found.");
        }

        return method;
    }

    /// <summary>
    /// Only objects named like the obsidian vein get their table scoped, with the bonus flag set.
    /// Every other destroyed object passes null, so its drops are left alone.
    /// </summary>
    private static void Prefix(DropOnDestroyed __instance, ref HereComesTheVeinPlugin.DropScopeState __state)
    {
        DropTable dropTable = __instance != null
            && HereComesTheVeinPlugin.IsItem(__instance.gameObject, HereComesTheVeinPlugin.ObsidianVeinPrefabName)
                ? __instance.m_dropWhenDestroyed
                : null;
        __state = HereComesTheVeinPlugin.EnterMiningDropScope(dropTable, true);
    }

    private static Exception Finalizer(Exception __exception, HereComesTheVeinPlugin.DropScopeState __state)
    {
        // Restores the outer scope after OnDestroyed even on an exception, so the bonus flag
        // cannot carry over to another object.
        HereComesTheVeinPlugin.ExitMiningDropScope(__state);
        return __exception;
    }
}

[HarmonyPatch]
internal static class MineRock5DropScopePatch
{
    private static MethodBase TargetMethod()
    {
        MethodInfo method = AccessTools.Method(
            typeof(MineRock5),
            nameof(MineRock5.DamageArea),
            new[] { typeof(int), typeof(HitData) });
        if (method == null || method.ReturnType != typeof(bool))
        {
            throw new MissingMethodException(
                "Current Valheim MineRock5.DamageArea(int, HitData) contract was not found.");
        }

        return method;
    }

    /// <summary>
    /// Each damaged area runs in its own scope on the rock's m_dropItems table, so lists that table
    /// produces during this call are converted.
    /// </summary>
    private static void Prefix(MineRock5 __instance, ref HereComesTheVeinPlugin.DropScopeState __state)
    {
        __state = HereComesTheVeinPlugin.EnterMiningDropScope(__instance == null ? null : __instance.m_dropItems);
    }

    private static Exception Finalizer(Exception __exception, HereComesTheVeinPlugin.DropScopeState __state)
    {
        // Runs for both normal returns and exceptions. Returning __exception unchanged keeps the
        // game's own error behavior.
        HereComesTheVeinPlugin.ExitMiningDropScope(__state);
        return __exception;
    }
}
