/*
 * Attaches a prefix and postfix to the parameterless LateUpdate of three game types, reporting
 * entry and exit by the instance's type name to the frame investigation. Install finds the hook
 * methods and a matching Harmony Patch overload by reflection, then patches each target on its
 * own, so one failed target does not stop the others. Every failure is logged at info level and
 * nothing is thrown.
 */
using System;
using System.Reflection;
using BepInEx.Logging;
using GameNetcodeStuff;
using HarmonyLib;

namespace ThreatDetectionComputer.PhotoPrototype
{
    // Attaches timing hooks to game-owned LateUpdate methods through reflection,
    // only while the frame investigation is enabled.
    internal static class PhotoOptionalLateUpdateHooks
    {
        internal static void Install(Harmony harmony, ManualLogSource log)
        {
            // Nothing is patched unless the investigation is enabled at install time.
            if (!PhotoFrameInvestigation.Enabled) { return; }
            try
            {
                MethodInfo prefix = typeof(PhotoOptionalLateUpdateHooks).GetMethod("Prefix", BindingFlags.NonPublic | BindingFlags.Static);
                MethodInfo postfix = typeof(PhotoOptionalLateUpdateHooks).GetMethod("Postfix", BindingFlags.NonPublic | BindingFlags.Static);
                if (prefix == null || postfix == null) { return; }

                MethodInfo patchMethod = null;
                // The first public Patch overload whose first three parameters are a MethodBase
                // and two HarmonyMethods is used, whatever further parameters it has.
                foreach (MethodInfo candidate in typeof(Harmony).GetMethods(BindingFlags.Instance | BindingFlags.Public))
                {
                    ParameterInfo[] parameters = candidate.GetParameters();
                    if (candidate.Name == "Patch" && parameters.Length >= 3
                        && parameters[0].ParameterType == typeof(MethodBase)
                        && parameters[1].ParameterType == typeof(HarmonyMethod)
                        && parameters[2].ParameterType == typeof(HarmonyMethod))
                    {
                        patchMethod = candidate;
                        break;
                    }
                }
                if (patchMethod == null)
                {
                    log.LogInfo("[FrameInvestigation] Optional LateUpdate hooks unavailable; SRP callbacks remain active.");
                    return;
                }

                int instrumented = 0;
                foreach (Type target in new Type[] { typeof(StartOfRound), typeof(RoundManager), typeof(PlayerControllerB) })
                {
                    MethodInfo lateUpdate = target.GetMethod("LateUpdate", BindingFlags.DeclaredOnly | BindingFlags.Instance | BindingFlags.NonPublic | BindingFlags.Public);
                    // Only a LateUpdate declared on the type itself with no parameters is patched.
                    if (lateUpdate == null || lateUpdate.GetParameters().Length != 0) { continue; }
                    try
                    {
                        // The argument array matches the chosen overload's length; parameters past
                        // the third are passed as null.
                        object[] args = new object[patchMethod.GetParameters().Length];
                        args[0] = lateUpdate;
                        args[1] = new HarmonyMethod(prefix);
                        args[2] = new HarmonyMethod(postfix);
                        patchMethod.Invoke(harmony, args);
                        instrumented++;
                    }
                    catch (Exception ex)
                    {
                        log.LogInfo("[FrameInvestigation] Optional " + target.Name + ".LateUpdate not attached: " + ex.GetType().Name);
                    }
                }
                log.LogInfo("[FrameInvestigation] Optional game-owned LateUpdate methods instrumented=" + instrumented + " (no custom Unity GameObject).");
            }
            catch (Exception ex)
            {
                log.LogInfo("[FrameInvestigation] Optional LateUpdate reflection unavailable: " + ex.GetType().Name);
            }
        }

        private static void Prefix(object __instance)
        {
            // Harmony supplies the patched instance as __instance; its runtime type name is
            // reported, so a subclass is named as itself.
            PhotoFrameInvestigation.GameLateUpdateEnter(__instance.GetType().Name);
        }

        private static void Postfix(object __instance)
        {
            PhotoFrameInvestigation.GameLateUpdateExit(__instance.GetType().Name);
        }
    }
}
