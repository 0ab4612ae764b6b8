/*
 * Entry point of a BepInEx IL2CPP plugin, plus a helper that calls engine methods through the raw
 * IL2CPP runtime. Load runs in a fixed order: resolve and create the sessions root, close a
 * session left open by a previous run, resolve the prefs and marker paths under
 * LocalApplicationData\IxdeVex, initialize MatchObserver and ScreenState, clear their leftovers,
 * and then apply the Harmony patches, so the hooks find the observers already set up. A patching
 * failure is logged and swallowed, leaving the plugin loaded but the tracker inactive. UnityNative
 * finds native method pointers by class, name and parameter count, caches them and invokes them
 * directly.
 */
using System;
using System.Collections.Generic;
using System.IO;
using BepInEx;
using BepInEx.Unity.IL2CPP;
using HarmonyLib;
using Il2CppInterop.Runtime;
using OriginsDeckTracker.Core.Output;
using OriginsDeckTracker.Plugin.Match;
using UnityEngine;

namespace OriginsDeckTracker.Plugin;

/// <summary>
/// Guid is also the Harmony instance id passed to CreateAndPatchAll below.
/// </summary>
[BepInPlugin(Guid, DisplayName, Version)]
public sealed class Plugin : BasePlugin
{
    public const string Guid = "com.ixdevex.decktracker";
    public const string DisplayName = "Origins Deck Tracker";
    public const string Version = "0.2.78";

    public override void Load()
    {
        Log.LogInfo($"{DisplayName} {Version} (Release) loading");
        var sessionsRoot = ResolveSessionsRoot();
        // A session whose sentinel is still open at startup was interrupted.
        // Close and mark it now, before the observer arms anything.
        CloseInterruptedSession(sessionsRoot);
        string pluginRoot = Path.Combine(Environment.GetFolderPath(Environment.SpecialFolder.LocalApplicationData),
            "IxdeVex");
        string prefsPath = TrackingSettings.ResolvePath(
            Environment.GetEnvironmentVariable("IXDEVEX_TRACKER_PREFS"), pluginRoot);
        string markerPath = SyncMarker.ResolvePath(pluginRoot);
        // Both Initialize calls take the sessions root resolved above, and they come before the
        // ClearLeftover calls and the patching that follow.
        MatchObserver.Initialize(Log, sessionsRoot, Version, prefsPath, markerPath);
        ScreenState.Initialize(Log, sessionsRoot);
        ScreenState.ClearLeftover();
        MatchObserver.ClearLeftoverMarker();
        try
        {
            Harmony.CreateAndPatchAll(typeof(Plugin).Assembly, Guid);
            // The hook list is a fixed string, not read from the applied patches, so it has to be
            // edited by hand when the patches change.
            Log.LogInfo("Hooks installed: ClientGameRules.Initialize, OnPhaseChanged, ExitBattle, OnRenderState, EndMatch, EndMatchEarly, AddGameEvent, AddGameEvents; MulliganPhaseController.OnEnter, OnExit, TryAddMulliganCommand, TryRemoveMulliganCommand; ClientBattleLoader.LoadOfflineBattle, WaitForLoadBattleAssets, Release, ReportLoadFailed, OnServerAbortMatch");
        }
        catch (Exception ex)
        {
            // The initialization above has already run, so the observers exist even though no hook
            // will call them.
            Log.LogError($"Failed to install hooks; tracker is inactive for this session: {ex}");
        }
    }

    private void CloseInterruptedSession(string sessionsRoot)
    {
        try
        {
            // Null means no open session was found; any exception here is only logged, so startup
            // continues.
            var interrupted = InterruptedSession.Close(sessionsRoot);
            if (interrupted != null)
            {
                Log.LogInfo($"[session] {interrupted} was left open by a previous run; marked {InterruptedSession.EndReason}");
            }
        }
        catch (Exception ex)
        {
            Log.LogWarning($"[session] could not close the previous session: {ex.GetType().Name}: {ex.Message}");
        }
    }

    private string ResolveSessionsRoot()
    {
        var (root, origin) = SessionsRoot.Resolve(
            Environment.GetEnvironmentVariable("IXDEVEX_SESSIONS_ROOT"),
            Environment.GetFolderPath(Environment.SpecialFolder.LocalApplicationData));
        // Any origin other than Override or UserData is labelled processDirectory.
        var source = origin switch
        {
            SessionRootOrigin.Override => "override",
            SessionRootOrigin.UserData => "userData",
            _ => "processDirectory",
        };
        try
        {
            // CreateDirectory does nothing if the folder already exists.
            Directory.CreateDirectory(root);
            Log.LogInfo($"[sessions] root={root} ({source})");
            return root;
        }
        catch (Exception ex)
        {
            Log.LogError($"[sessions] root={root} could not be created ({ex.GetType().Name}: {ex.Message}); writes there will fail");
            return root;
        }
    }
}

/// <summary>
/// Invokes three engine methods through native method pointers and il2cpp_runtime_invoke; each
/// returns null when the engine returns a null pointer.
/// </summary>
internal static class UnityNative
{
    // Methods are resolved once by native class pointer and name via
    // il2cpp_class_get_methods and invoked with an explicit exception
    // out-parameter.
    private static readonly Dictionary<string, IntPtr> Methods = new(StringComparer.Ordinal);

    public static UnityEngine.Object? LoadAsset(
        AssetBundle bundle,
        string path,
        Il2CppSystem.Type type)
    {
        // The arguments are native pointers: the path converted to an IL2CPP string, then the
        // type's pointer; the result is wrapped as a base UnityEngine.Object.
        var result = Call(
            TextMethod(Il2CppClassPointerStore<AssetBundle>.NativeClassPtr, nameof(AssetBundle.LoadAsset), 2),
            bundle.Pointer,
            new[] { IL2CPP.ManagedStringToIl2Cpp(path), type.Pointer });
        return result == IntPtr.Zero
            ? null
            : new UnityEngine.Object(result);
    }

    public static UnityEngine.Texture? GetTexture(Material material, string property)
    {
        var result = Call(
            TextMethod(Il2CppClassPointerStore<Material>.NativeClassPtr, nameof(Material.GetTexture), 1),
            material.Pointer,
            new[] { IL2CPP.ManagedStringToIl2Cpp(property) });
        return result == IntPtr.Zero ? null : new UnityEngine.Texture(result);
    }

    /// <summary>
    /// The engine's <c>AssetBundle.LoadFromFile</c>, a static method, so it is invoked with no
    /// instance.
    /// </summary>
    public static AssetBundle? LoadBundle(string path)
    {
        var result = Call(
            TextMethod(Il2CppClassPointerStore<AssetBundle>.NativeClassPtr, nameof(AssetBundle.LoadFromFile), 1),
            IntPtr.Zero,
            new[] { IL2CPP.ManagedStringToIl2Cpp(path) });
        return result == IntPtr.Zero ? null : new AssetBundle(result);
    }

    private static IntPtr TextMethod(IntPtr klass, string name, int parameterCount)
    {
        // For example, class pointer 0x1a2b with LoadAsset and 2 gives the key "1a2b|LoadAsset|2".
        // Only successful lookups are stored, so a missing method is rescanned and throws on every
        // call.
        var key = $"{klass.ToInt64():x}|{name}|{parameterCount}";
        if (Methods.TryGetValue(key, out var cached))
        {
            return cached;
        }

        // The match is by name, parameter count and a leading string
        // parameter; every candidate considered is included in the failure
        // report.
        var iterator = IntPtr.Zero;
        // considered holds only the overloads with the same name, with their parameter types; all
        // holds every method as name/count, capped at 60 entries to bound the error text.
        var considered = new List<string>();
        var all = new List<string>();
        while (true)
        {
            // The runtime advances the iterator in place, and a zero result ends the scan.
            var method = IL2CPP.il2cpp_class_get_methods(klass, ref iterator);
            if (method == IntPtr.Zero)
            {
                break;
            }

            var candidate = IL2CPP.il2cpp_method_get_name_(method) ?? string.Empty;
            var count = (int)IL2CPP.il2cpp_method_get_param_count(method);
            if (all.Count < 60)
            {
                all.Add($"{candidate}/{count}");
            }

            if (!string.Equals(candidate, name, StringComparison.Ordinal))
            {
                continue;
            }

            var names = new List<string>(count);
            for (uint index = 0; index < count; index++)
            {
                names.Add(IL2CPP.il2cpp_type_get_name_(IL2CPP.il2cpp_method_get_param(method, index)) ?? "?");
            }

            considered.Add($"{name}({string.Join(", ", names)})");
            // The first overload that matches both the parameter count and a leading System.String
            // parameter is chosen and cached.
            if (count == parameterCount
                && string.Equals(
                    IL2CPP.il2cpp_type_get_name_(IL2CPP.il2cpp_method_get_param(method, 0)),
                    "System.String",
                    StringComparison.Ordinal))
            {
                Methods[key] = method;
                return method;
            }
        }

        // The message reports the class name, each overload seen with the same name (or "no such
        // name"), and up to 60 class methods.
        throw new MissingMethodException(
            $"no {IL2CPP.il2cpp_class_get_name_(klass)}.{name} with {parameterCount} parameter(s) starting with a string " +
            $"(class=0x{klass.ToInt64():x}); seen: {(considered.Count == 0 ? "no such name" : string.Join(" | ", considered))}; " +
            $"class methods: {string.Join(" | ", all)}");
    }

    private static IntPtr Call(IntPtr method, IntPtr instance, IntPtr[] arguments)
    {
        unsafe
        {
            // Pinning keeps the argument array from moving while the runtime reads it as a void**
            // list.
            fixed (IntPtr* argumentPointer = arguments)
            {
                var exception = IntPtr.Zero;
                var result = IL2CPP.il2cpp_runtime_invoke(
                    method,
                    instance,
                    (void**)argumentPointer,
                    ref exception);
                // A non-zero exception pointer from the call is rethrown as a managed exception
                // before any result is returned.
                Il2CppException.RaiseExceptionIfNecessary(exception);
                return result;
            }
        }
    }
}
