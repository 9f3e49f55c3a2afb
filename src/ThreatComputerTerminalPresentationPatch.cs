/*
 * Renames the threat furniture in terminal output and keyword tables, and samples live interior
 * enemies into a reading for the waveform display. Postfixes on Terminal.Start and
 * Terminal.TextPostProcess both call EnsureTerminalLabels, which binds an alias keyword to the
 * legacy buy and info results and remembers the configured terminal. TextPostProcess also runs the
 * name replacement on every returned text. The sampler keeps one static latest reading: Tick
 * rebuilds it from a scene scan at a configured interval, and ApplyHostReading replaces it with
 * validated host values. ResetSession returns all sampler state to its starting values.
 */
using System;
using System.Linq;
using BepInEx.Logging;
using HarmonyLib;
using LethalLib.Modules;
using UnityEngine;

namespace ThreatDetectionComputer.PhotoPrototype
{
    // Presentation-only patch: terminal output shows the player-facing name instead of
    // the internal furniture name.
    internal static class ThreatComputerTerminalPresentation
    {
        internal const string LegacyFurnitureName = "Threat Computer";
        internal const string PlayerFacingName = "Threat Detection Terminal";
        internal const string LegacyKeyword = "threat-computer";
        internal const string PlayerKeyword = "threat-detection-terminal";
        internal const string InfoDescription = "Interact with the primary terminal screen when the alarm is heard to recieve the incoming image. The display to the right of the primary terminal screen indicates the overall entity activity within the interior of the facility.";
        /// <summary>
        /// Weak reference to the last fully configured terminal. It does not keep that terminal
        /// alive, and a different Terminal instance is configured again.
        /// </summary>
        private static WeakReference<Terminal> _lastConfigured;

        internal static string PresentText(string input)
        {
            // A null input becomes an empty string, and an empty input is returned unchanged.
            if (string.IsNullOrEmpty(input)) return input ?? string.Empty;
            // Ordinal, case-sensitive replacement of every occurrence, so "Ordered the Threat
            // Computer." becomes "Ordered the Threat Detection Terminal."
            return input.Replace(LegacyFurnitureName, PlayerFacingName);
        }

        // Make the player-facing `threat-detection-terminal` carry the same buy and info
        // results as the legacy keyword. compatibleNouns is a normal array, so it is
        // copied and reassigned.
        internal static void EnsureTerminalLabels(Terminal terminal)
        {
            if (terminal == null || terminal.terminalNodes == null || terminal.terminalNodes.allKeywords == null) return;
            // TextPostProcess calls this on every screen of output, so this early return stops the
            // keyword arrays from being rebuilt each time for the same instance.
            if (_lastConfigured != null && _lastConfigured.TryGetTarget(out Terminal configuredTerminal) && ReferenceEquals(configuredTerminal, terminal)) return;
            TerminalKeyword[] keywords = terminal.terminalNodes.allKeywords;
            TerminalKeyword old = keywords.FirstOrDefault(k => k != null && k.word == LegacyKeyword);
            TerminalKeyword buy = keywords.FirstOrDefault(k => k != null && k.word == "buy");
            TerminalKeyword info = keywords.FirstOrDefault(k => k != null && k.word == "info");
            // Leaving here does not set _lastConfigured, so the search is retried on the next
            // call.
            if (old == null || buy == null || info == null) return;
            CompatibleNoun buyNoun = buy.compatibleNouns?.FirstOrDefault(n => n != null && n.noun == old);
            CompatibleNoun infoNoun = info.compatibleNouns?.FirstOrDefault(n => n != null && n.noun == old);
            // The legacy noun must be registered under both the buy and info verbs with result
            // nodes; otherwise nothing is changed.
            if (buyNoun?.result == null || infoNoun?.result == null) return;
            // The info text is replaced outright rather than renamed, and ends with a blank line.
            infoNoun.result.displayText = InfoDescription + "\n\n";
            // This result node is the one the alias is bound to below, so both keywords show the
            // renamed text.
            buyNoun.result.displayText = PresentText(buyNoun.result.displayText);
            foreach (CompatibleNoun confirm in buyNoun.result.terminalOptions ?? Array.Empty<CompatibleNoun>())
            {
                // Only options whose noun is the "confirm" keyword are renamed; any other options
                // keep their text.
                if (confirm != null && confirm.noun != null && confirm.noun.word == "confirm" && confirm.result != null) confirm.result.displayText = PresentText(confirm.result.displayText);
            }
            TerminalKeyword alias = keywords.FirstOrDefault(k => k != null && k.word == PlayerKeyword);
            if (alias == null)
            {
                // The alias is created with buy as its default verb.
                alias = TerminalUtils.CreateTerminalKeyword(PlayerKeyword, defaultVerb: buy);
                var withAlias = keywords.ToList();
                withAlias.Add(alias);
                // Arrays cannot grow, so a new array is assigned; later calls find the existing
                // alias instead of adding another.
                terminal.terminalNodes.allKeywords = withAlias.ToArray();
            }
            // Shared BuyKeyword: the alias may already be bound to a different result.
            if (buy.compatibleNouns != null && buy.compatibleNouns.Any(n => n != null && n.noun == alias && n.result != buyNoun.result)) return;
            // Returning here, as on the line above, skips _lastConfigured, so these checks repeat
            // on every call while the conflict stands.
            if (info.compatibleNouns != null && info.compatibleNouns.Any(n => n != null && n.noun == alias && n.result != infoNoun.result)) return;
            // The binding is added only when absent, so running again for a new Terminal over the
            // same nodes does not create duplicates.
            if (buy.compatibleNouns == null || !buy.compatibleNouns.Any(n => n != null && n.noun == alias))
            {
                var buyNouns = buy.compatibleNouns?.ToList() ?? new System.Collections.Generic.List<CompatibleNoun>();
                buyNouns.Add(new CompatibleNoun(alias, buyNoun.result));
                buy.compatibleNouns = buyNouns.ToArray();
            }
            if (info.compatibleNouns == null || !info.compatibleNouns.Any(n => n != null && n.noun == alias))
            {
                var infoNouns = info.compatibleNouns?.ToList() ?? new System.Collections.Generic.List<CompatibleNoun>();
                infoNouns.Add(new CompatibleNoun(alias, infoNoun.result));
                info.compatibleNouns = infoNouns.ToArray();
            }
            // The terminal is marked only after every step has succeeded.
            _lastConfigured = new WeakReference<Terminal>(terminal);
        }
    }

    [HarmonyPatch(typeof(Terminal), "Start")]
    internal static class ThreatComputerTerminalPresentationStartPatch
    {
        [HarmonyPostfix]
        private static void Postfix(Terminal __instance) { ThreatComputerTerminalPresentation.EnsureTerminalLabels(__instance); }
    }

    [HarmonyPatch(typeof(Terminal), "TextPostProcess")]
    internal static class ThreatComputerTerminalPresentationTextPatch
    {
        [HarmonyPostfix]
        private static void Postfix(Terminal __instance, ref string __result)
        {
            ThreatComputerTerminalPresentation.EnsureTerminalLabels(__instance);
            // Replacement runs on the game's final processed text, so every displayed screen gets
            // the legacy name replaced, not only this furniture's own nodes.
            __result = ThreatComputerTerminalPresentation.PresentText(__result);
        }
    }

    // Lightweight interior threat reading.
    internal readonly struct ThreatComputerThreatReading
    {
        internal readonly int LivingCount;
        internal readonly float CombinedPower;
        internal readonly float HostNormalizedCount;
        internal readonly float HostNormalizedPower;
        /// <summary>
        /// False for locally sampled readings, whose normalized fields stay zero; true only for
        /// readings built from host values.
        /// </summary>
        internal readonly bool HasHostNormalization;
        internal ThreatComputerThreatReading(int count, float power) { LivingCount = count; CombinedPower = power; HostNormalizedCount = HostNormalizedPower = 0f; HasHostNormalization = false; }
        internal ThreatComputerThreatReading(int count, float power, float count01, float power01) { LivingCount = count; CombinedPower = power; HostNormalizedCount = count01; HostNormalizedPower = power01; HasHostNormalization = true; }
    }

    internal static class ThreatComputerThreatSampler
    {
        private static ManualLogSource _log;
        private static BepInEx.Configuration.ConfigEntry<float> _sampleInterval;
        /// <summary>
        /// realtimeSinceStartup time of the next allowed sample; zero means sample on the next
        /// Tick.
        /// </summary>
        private static float _nextSampleAt;
        private static ThreatComputerThreatReading _latest;

        internal static ThreatComputerThreatReading Latest { get { return _latest; } }

        internal static void ApplyHostReading(int count, float power, float count01, float power01)
        {
            // Values rejected by the policy are dropped and the previous reading stays.
            if (!ThreatComputerWaveformSyncPolicy.ValidNetworkReading(count, power, count01, power01)) return;
            _latest = new ThreatComputerThreatReading(count, power, count01, power01);
        }

        internal static void Initialize(BepInEx.Configuration.ConfigFile cfg, ManualLogSource log)
        {
            _log = log;
            // Range is 0.25 to 2 seconds, with a default of 0.5.
            _sampleInterval = cfg.Bind("Priority4Waveform", "SampleIntervalSeconds", 0.5f,
                new BepInEx.Configuration.ConfigDescription("Interval in seconds for live interior monster count/power sampling. Not the animation frame rate.",
                new BepInEx.Configuration.AcceptableValueRange<float>(0.25f, 2f)));
            ResetSession();
            _log.LogInfo("[ThreatWaveform] Live interior threat sampler initialized: interval=" + _sampleInterval.Value.ToString("F2") + "s; photograph state has no effect on sampling.");
        }

        internal static void ResetSession()
        {
            _latest = new ThreatComputerThreatReading(0, 0f);
            _nextSampleAt = 0f;
            _lastLogCount = -1;
            _lastLogPower = -1f;
            _previousExpedition = false;
            _loggedSampleErrors = 0;
        }

        private static bool _previousExpedition;

        internal static void Tick()
        {
            // When the policy declines local sampling, Tick leaves _latest untouched, so a reading
            // applied through ApplyHostReading stays visible.
            if (!ThreatComputerWaveformSyncPolicy.ShouldSampleLocally(ThreatComputerNetworkBridge.IsReplicaClient)) return;
            // Active means a round object exists and it is not in its ship phase.
            bool active = StartOfRound.Instance != null && !StartOfRound.Instance.inShipPhase;
            bool attached = ThreatComputerShipFurniture.AttachedNetworkId != 0UL;
            if (ThreatComputerWaveformSyncPolicy.ShouldClearLocal(active, attached))
            {
                // The reading and the log baseline are cleared on the first inactive tick or
                // whenever a nonzero reading remains, so stale counts do not linger.
                if (_previousExpedition || _latest.LivingCount != 0 || _latest.CombinedPower != 0f)
                {
                    _latest = new ThreatComputerThreatReading(0, 0f);
                    _lastLogCount = -1; _lastLogPower = -1f;
                }
                _previousExpedition = false;
                return;
            }
            // On entering the active state, the next sample is taken on this same tick.
            if (!_previousExpedition)
            {
                _previousExpedition = true;
                _nextSampleAt = 0f;
            }
            float now = Time.realtimeSinceStartup;
            if (now < _nextSampleAt) return;
            // The interval is floored at 0.25 s, and 0.5 s is used if Initialize never bound the
            // entry. With now=10 and an interval of 0.5, the next sample is at 10.5.
            _nextSampleAt = now + Mathf.Max(0.25f, _sampleInterval?.Value ?? 0.5f);
            try
            {
                int count = 0; float totalPower = 0f;
                // This is a scene-wide search on every sample, and its cost is limited by the
                // interval.
                EnemyAI[] enemies = UnityEngine.Object.FindObjectsOfType<EnemyAI>();
                foreach (EnemyAI enemy in enemies)
                {
                    if (IsActiveInteriorEnemy(enemy))
                    {
                        float pl = enemy.enemyType.PowerLevel;
                        // NaN, infinite or negative power counts as 1, and each enemy is then
                        // clamped to 0..20. PowerLevel 3 adds 3, 25 adds 20, and NaN adds 1.
                        if (float.IsNaN(pl) || float.IsInfinity(pl) || pl < 0f) pl = 1f;
                        totalPower += Mathf.Clamp(pl, 0f, 20f);
                        count++;
                        // Counting stops at 128 enemies, which also bounds the total power.
                        if (count >= 128) break;
                    }
                }
                // The stored power is capped at 512, but logging compares the uncapped total.
                _latest = new ThreatComputerThreatReading(count, Mathf.Min(totalPower, 512f));
                // Logging happens only when the count changes or the power moves by more than 1
                // since the last logged value.
                if (count != _lastLogCount || Mathf.Abs(totalPower - _lastLogPower) > 1f)
                {
                    _lastLogCount = count; _lastLogPower = totalPower;
                    _log?.LogInfo("[ThreatWaveform] Interior threat changed: living=" + count + " combinedPower=" + totalPower.ToString("F1") + ".");
                }
                _loggedSampleErrors = 0;
            }
            catch (Exception ex)
            {
                // Consecutive failures are logged at 1, 2, 3, then 120, 240 and so on, and a
                // successful sample resets the count.
                if (++_loggedSampleErrors <= 3 || _loggedSampleErrors % 120 == 0)
                    _log?.LogWarning("[ThreatWaveform] Could not sample live interior monsters: " + ex.Message);
            }
        }

        private static int _lastLogCount = -1;
        private static float _lastLogPower = -1f;
        private static int _loggedSampleErrors;

        internal static bool IsActiveInteriorEnemy(EnemyAI enemy)
        {
            // Rejects null, disabled, inactive, dead, outside-flagged or typeless enemies before
            // any enemyType access.
            if (enemy == null || !enemy.enabled || !enemy.gameObject.activeInHierarchy || enemy.isEnemyDead || enemy.isOutside || enemy.enemyType == null) return false;
            if (enemy.enemyType.isOutsideEnemy || enemy.enemyType.isDaytimeEnemy) return false;
            // Vent-only entities become active only once their vent emergence finishes.
            if (!enemy.ventAnimationFinished && enemy.exitVentAnimationTime > 0f) return false;
            return true;
        }
    }
}
