using System.Collections.Generic;
using Gear;
using HarmonyLib;
using UnityEngine;

namespace MapperFix;

/// <summary>
/// Captures the <c>MapperTool</c> lifecycle and repairs the state the tool can be left in
/// after a weapon swap.
///
/// If the tool is unwielded while it is still firing, mapping or flashing, the fields
/// <c>m_inFiringSequence</c>, <c>m_isMapping</c>, <c>m_isAiming</c> and <c>m_flashOn</c>
/// can stay set and its lights and renderers can stay in their active state.
///
/// Snapshot the tool whenever it is wielded in its idle state (child object active
/// states, renderers and lights). On unwield, if the firing machine is still running,
/// clear <c>m_inFiringSequence</c>, <c>m_isMapping</c>, <c>m_isAiming</c>,
/// <c>m_flashOn</c> and <c>m_flashTimer</c>, release the locked state if set, and then
/// <c>DiffAndRestore()</c> the light/renderer objects back to the captured baseline.
/// </summary>
[HarmonyPatch(typeof(MapperTool))]
public class MapperToolWieldPatch
{
    /// <summary>Dump the fields that describe the firing state.</summary>
    private static string Dump(MapperTool t) =>
        $"isMapping={t.m_isMapping} inFiringSequence={t.m_inFiringSequence} " +
        $"locked={t.m_lockedState} aiming={t.m_isAiming} " +
        $"coolDownTimer={t.m_coolDownTimer:F2} scanStep={t.m_mapperScanDepthStep} " +
        $"flashOn={t.m_flashOn} flashTimer={t.m_flashTimer:F2} mappingVer={t.m_mappingVer} " +
        $"currentChargeUp={t.m_currentChargeUp:F2} lastFireChargeUp={t.m_lastFireChargeUp:F2}";

    /// <summary>
    /// The tool is in a clean idle state (not running the firing machine and not
    /// visually stuck). When true we can safely snapshot the current object states
    /// as the "known-good" visual baseline.
    /// </summary>
    private static bool IsIdle(MapperTool t) =>
        !t.m_inFiringSequence && !t.m_isMapping && !t.m_isAiming && !t.m_flashOn;

    // ------------------------------------------------------------------
    // Visual-state snapshot / restore
    // ------------------------------------------------------------------

    private class Snapshot
    {
        public Dictionary<int, bool>  ObjectActive    = new();
        public Dictionary<int, bool>  RendererEnabled = new();
        public Dictionary<int, bool>  LightEnabled    = new();
        public Dictionary<int, float> LightIntensity  = new();
    }

    /// <summary>
    /// Entries are added per tool instance and never removed in this class.
    /// </summary>
    private static readonly Dictionary<int, Snapshot> s_baselines = new();

    /// <summary>
    /// Records the idle visuals of every child, inactive ones included, because the firing sequence
    /// can turn children on that are normally off.
    /// </summary>
    private static Snapshot Capture(MapperTool t)
    {
        var snap = new Snapshot();
        // GetComponentsInChildren includes the component's own GameObject, which is why its ID is
        // taken here and excluded below.
        int ownId = t.gameObject.GetInstanceID();

        // Pass 1: GameObject active states.
        foreach (var transform in t.GetComponentsInChildren<Transform>(includeInactive: true))
        {
            if (transform == null) continue;
            var go = transform.gameObject;
            int id = go.GetInstanceID();
            // The tool's own GameObject is skipped, so restoring can never deactivate the object
            // whose unwield is being handled.
            if (id == ownId) continue;
            snap.ObjectActive[id] = go.activeSelf;
        }

        // Pass 2: renderers.
        foreach (var r in t.GetComponentsInChildren<Renderer>(includeInactive: true))
        {
            if (r == null) continue;
            snap.RendererEnabled[r.GetInstanceID()] = r.enabled;
        }

        // Pass 3: lights.
        foreach (var l in t.GetComponentsInChildren<Light>(includeInactive: true))
        {
            if (l == null) continue;
            int id = l.GetInstanceID();
            snap.LightEnabled[id]    = l.enabled;
            snap.LightIntensity[id]  = l.intensity;
        }

        return snap;
    }

    /// <summary>
    /// Compare the live object states against the baseline. If <paramref name="restore"/>
    /// is true, apply the baseline to every difference found.
    /// Returns the number of differences that were found (or fixed).
    /// </summary>
    private static int DiffAndRestore(
        MapperTool            t,
        Snapshot              baseline,
        bool                  restore)
    {
        int diffs = 0;
        int ownId = t.gameObject.GetInstanceID();

        foreach (var transform in t.GetComponentsInChildren<Transform>(includeInactive: true))
        {
            if (transform == null) continue;
            var go = transform.gameObject;
            int id = go.GetInstanceID();
            if (id == ownId) continue;

            // Children created after the snapshot have no baseline entry and are left alone rather
            // than switched off; children destroyed since then are simply not visited.
            if (!baseline.ObjectActive.TryGetValue(id, out bool baseActive)) continue;
            if (go.activeSelf == baseActive) continue;

            diffs++;
            MapperFixPlugin.Log.LogInfo(
                $"[MapperTool] visual diff: GameObject '{go.name}' active={go.activeSelf} (baseline {baseActive})");

            if (restore) go.SetActive(baseActive);
        }

        foreach (var r in t.GetComponentsInChildren<Renderer>(includeInactive: true))
        {
            if (r == null) continue;
            int id = r.GetInstanceID();
            if (!baseline.RendererEnabled.TryGetValue(id, out bool baseEnabled)) continue;
            if (r.enabled == baseEnabled) continue;

            diffs++;
            MapperFixPlugin.Log.LogInfo(
                $"[MapperTool] visual diff: Renderer '{r.gameObject.name}' enabled={r.enabled} (baseline {baseEnabled})");

            if (restore) r.enabled = baseEnabled;
        }

        foreach (var l in t.GetComponentsInChildren<Light>(includeInactive: true))
        {
            if (l == null) continue;
            int id = l.GetInstanceID();
            // Enabled state and intensity are checked separately, so one light can add two to the
            // count, e.g. a light left enabled at 3.00 against a disabled 0.00 baseline counts as
            // 2.
            if (baseline.LightEnabled.TryGetValue(id, out bool baseEnabled) && l.enabled != baseEnabled)
            {
                diffs++;
                MapperFixPlugin.Log.LogInfo(
                    $"[MapperTool] visual diff: Light '{l.gameObject.name}' enabled={l.enabled} (baseline {baseEnabled})");

                if (restore) l.enabled = baseEnabled;
            }

            if (baseline.LightIntensity.TryGetValue(id, out float baseIntensity) &&
                !Mathf.Approximately(l.intensity, baseIntensity))
            {
                diffs++;
                MapperFixPlugin.Log.LogInfo(
                    $"[MapperTool] visual diff: Light '{l.gameObject.name}' intensity={l.intensity:F2} (baseline {baseIntensity:F2})");
                if (restore) l.intensity = baseIntensity;
            }
        }

        return diffs;
    }

    [HarmonyPatch(nameof(MapperTool.OnWield))]
    [HarmonyPrefix]
    private static void OnWieldPrefix(MapperTool __instance)
    {
        // Prefixes only log, so with verbose logging off they return at once and cost nothing
        // further.
        if (!MapperFixSettings.VerboseLogging) return;   // diagnostic only
        if (__instance == null) return;
        MapperFixPlugin.Log.LogInfo($"[MapperTool] OnWield (before)   {Dump(__instance)}");
    }

    [HarmonyPatch(nameof(MapperTool.OnWield))]
    [HarmonyPostfix]
    private static void OnWieldPostfix(MapperTool __instance)
    {
        if (__instance == null) return;
        // Exceptions are caught and logged because an exception escaping a Harmony postfix would
        // propagate into the game's wield call.
        try
        {
            if (MapperFixSettings.VerboseLogging)
                MapperFixPlugin.Log.LogInfo($"[MapperTool] OnWield (after)    {Dump(__instance)}");

            // Idle wield: snapshot so we can restore this exact state
            // on a weapon swap even if the tool was left running a fire sequence.
            if (MapperFixSettings.FixStuckAfterWeaponSwap && IsIdle(__instance))
                s_baselines[__instance.GetInstanceID()] = Capture(__instance);
        }
        catch (System.Exception ex)
        {
            MapperFixPlugin.Log.LogWarning("[MapperTool] baseline capture threw: " + ex);
        }
    }

    [HarmonyPatch(nameof(MapperTool.OnUnWield))]
    [HarmonyPrefix]
    private static void OnUnWieldPrefix(MapperTool __instance)
    {
        if (!MapperFixSettings.VerboseLogging) return;   // diagnostic only
        if (__instance == null) return;
        MapperFixPlugin.Log.LogInfo($"[MapperTool] OnUnWield (before) {Dump(__instance)}");
    }

    [HarmonyPatch(nameof(MapperTool.OnUnWield))]
    [HarmonyPostfix]
    private static void OnUnWieldPostfix(MapperTool __instance)
    {
        if (__instance == null) return;
        try
        {
            if (MapperFixSettings.VerboseLogging)
                MapperFixPlugin.Log.LogInfo($"[MapperTool] OnUnWield (after)  {Dump(__instance)}");

            if (!MapperFixSettings.FixStuckAfterWeaponSwap) return;

            // A weapon swap can interrupt the firing sequence midway. If we were still
            // mid firing-sequence / mapping / flash, recover immediately here.
            bool wasMidSequence = __instance.m_inFiringSequence || __instance.m_isMapping
                               || __instance.m_flashOn;

            // Look up the baseline before the state is reset.
            bool hadBaseline = s_baselines.TryGetValue(__instance.GetInstanceID(), out var baseline);

            if (wasMidSequence)
            {
                MapperFixPlugin.Log.LogInfo(
                    "[MapperTool] Firing sequence was interrupted by weapon swap — resetting stale state.");
                __instance.m_inFiringSequence = false;
                __instance.m_isMapping        = false;
                __instance.m_isAiming         = false;
                __instance.m_flashOn          = false;
                // The flash timer is zeroed together with m_flashOn so the flash does not resume
                // from a partial count on the next wield.
                __instance.m_flashTimer       = 0f;
                // The locked state is released through SetLockedState rather than by writing the
                // field, and only when it is set, so that call is not made on an already unlocked
                // tool.
                if (__instance.m_lockedState) __instance.SetLockedState(false);
            }

            // Restore every visual aspect back to the known-good idle snapshot.
            if (hadBaseline)
            {
                // Visuals are written back only when stale firing state was found; on a clean
                // unwield the diff still runs so differences are counted and logged, but nothing
                // is changed.
                int diff = DiffAndRestore(__instance, baseline, restore: wasMidSequence);
                if (MapperFixSettings.VerboseLogging && (wasMidSequence || diff > 0))
                    MapperFixPlugin.Log.LogInfo(
                        $"[MapperTool] visual state check: {diff} difference(s), restored={wasMidSequence}");
            }
            else if (wasMidSequence && MapperFixSettings.VerboseLogging)
            {
                MapperFixPlugin.Log.LogInfo(
                    "[MapperTool] no visual baseline for this tool yet (it was never wielded in idle state).");
            }

            if (wasMidSequence && MapperFixSettings.VerboseLogging)
                MapperFixPlugin.Log.LogInfo($"[MapperTool] OnUnWield (reset)  {Dump(__instance)}");
        }
        catch (System.Exception ex)
        {
            MapperFixPlugin.Log.LogWarning("[MapperTool] stale-state reset threw: " + ex);
        }
    }

    // --- Diagnostic logging (paired with the OnWield/OnUnWield ones above) ----
    [HarmonyPatch(nameof(MapperTool.StartMapper))]
    [HarmonyPrefix]
    private static void StartMapperPrefix(MapperTool __instance)
    {
        if (!MapperFixSettings.VerboseLogging) return;   // diagnostic only
        if (__instance == null) return;
        MapperFixPlugin.Log.LogInfo($"[MapperTool] StartMapper        {Dump(__instance)}");
    }

    [HarmonyPatch(nameof(MapperTool.StopMapper))]
    [HarmonyPrefix]
    private static void StopMapperPrefix(MapperTool __instance, bool restarted)
    {
        if (!MapperFixSettings.VerboseLogging) return;   // diagnostic only
        if (__instance == null) return;
        MapperFixPlugin.Log.LogInfo($"[MapperTool] StopMapper(restarted={restarted}) {Dump(__instance)}");
    }
}
