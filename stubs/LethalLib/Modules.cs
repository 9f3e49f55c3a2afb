// Stand-in for LethalLib's registration modules: network prefabs, unlockables in the store, and terminal keywords.
using System.Collections.Generic;
using System.Linq;
using HarmonyLib;
using Unity.Netcode;
using UnityEngine;

namespace LethalLib.Modules
{
    public enum StoreType { None = 0, ShipUpgrade = 1, Decor = 2 }

    public static class NetworkPrefabs
    {
        private static GameObject _container;

        /// <summary>
        /// A hidden network prefab under an inactive container, so it never appears in the scene
        /// itself; it is registered with the NetworkManager when that exists.
        /// </summary>
        public static GameObject CreateNetworkPrefab(string name)
        {
            if (_container == null) { _container = new GameObject("LethalLibGeneratedPrefabs") { hideFlags = HideFlags.HideAndDontSave }; _container.SetActive(false); }
            GameObject prefab = new GameObject(name) { hideFlags = HideFlags.HideAndDontSave };
            prefab.transform.SetParent(_container.transform, false);
            prefab.AddComponent<NetworkObject>();
            RegisterNetworkPrefab(prefab);
            return prefab;
        }

        public static void RegisterNetworkPrefab(GameObject prefab)
        {
            // With no NetworkManager yet the prefab is simply not registered; LethalLib instead
            // keeps it in a list and adds it once the game's network manager starts.
            if (NetworkManager.Singleton != null) NetworkManager.Singleton.AddNetworkPrefab(prefab);
        }
    }

    public static class TerminalUtils
    {
        public static TerminalKeyword CreateTerminalKeyword(string word, bool isVerb = false, CompatibleNoun[] compatibleNouns = null, TerminalNode specialKeywordResult = null, TerminalKeyword defaultVerb = null, bool accessTerminalObjects = false)
        {
            // The accessTerminalObjects argument is ignored here; LethalLib copies it onto the
            // keyword.
            TerminalKeyword keyword = ScriptableObject.CreateInstance<TerminalKeyword>();
            keyword.name = word;
            keyword.word = word;
            keyword.isVerb = isVerb;
            keyword.compatibleNouns = compatibleNouns ?? new CompatibleNoun[0];
            keyword.specialKeywordResult = specialKeywordResult;
            keyword.defaultVerb = defaultVerb;
            return keyword;
        }
    }

    public static class Unlockables
    {
        internal sealed class Registered
        {
            internal UnlockableItem Item;
            internal TerminalNode BuyNode1, BuyNode2, InfoNode;
            internal int Price;
        }
        internal static readonly List<Registered> All = new List<Registered>();

        public static void RegisterUnlockable(UnlockableItem unlockable, StoreType storeType, TerminalNode buyNode1 = null, TerminalNode buyNode2 = null, TerminalNode itemInfo = null, int price = -1)
        {
            All.Add(new Registered { Item = unlockable, BuyNode1 = buyNode1, BuyNode2 = buyNode2, InfoNode = itemInfo, Price = price });
        }

        /// <summary>
        /// When the terminal wakes, each registered unlockable joins StartOfRound's list, and its
        /// keyword, buy and confirm nodes and info node join the terminal's keywords.
        /// </summary>
        internal static void AddToTerminal(Terminal terminal)
        {
            StartOfRound round = StartOfRound.Instance;
            if (terminal.terminalNodes == null || round == null || round.unlockablesList == null) return;
            TerminalKeyword buy = terminal.terminalNodes.allKeywords.FirstOrDefault(k => k.word == "buy");
            TerminalKeyword info = terminal.terminalNodes.allKeywords.FirstOrDefault(k => k.word == "info");
            TerminalKeyword confirm = terminal.terminalNodes.allKeywords.FirstOrDefault(k => k.word == "confirm");
            TerminalKeyword deny = terminal.terminalNodes.allKeywords.FirstOrDefault(k => k.word == "deny");
            foreach (Registered r in All)
            {
                int index = round.unlockablesList.unlockables.IndexOf(r.Item);
                if (index < 0) { round.unlockablesList.unlockables.Add(r.Item); index = round.unlockablesList.unlockables.Count - 1; }
                string word = r.Item.unlockableName.ToLowerInvariant().Replace(" ", "-");
                if (terminal.terminalNodes.allKeywords.Any(k => k.word == word)) continue;
                TerminalNode bought = r.BuyNode2 ?? ScriptableObject.CreateInstance<TerminalNode>();
                bought.name = r.Item.unlockableName.Replace(" ", "-") + "BuyNode2";
                if (r.BuyNode2 == null) bought.displayText = "Ordered the " + r.Item.unlockableName + "! Your new balance is [playerCredits].\n\n";
                bought.buyUnlockable = true; bought.shipUnlockableID = index; bought.itemCost = r.Price; bought.clearPreviousText = true;
                TerminalNode request = r.BuyNode1 ?? ScriptableObject.CreateInstance<TerminalNode>();
                request.name = r.Item.unlockableName.Replace(" ", "-") + "BuyNode1";
                if (r.BuyNode1 == null) request.displayText = "You have requested to order the " + r.Item.unlockableName + ". Total cost of item: [totalCost].\n\nPlease CONFIRM or DENY.\n\n";
                request.isConfirmationNode = true; request.shipUnlockableID = index; request.itemCost = r.Price; request.clearPreviousText = true;
                TerminalNode cancelled = terminal.terminalNodes.specialNodes.FirstOrDefault(n => n.name == "Cancelled");
                request.terminalOptions = new[] { new CompatibleNoun(confirm, bought), new CompatibleNoun(deny, cancelled) };
                TerminalKeyword keyword = TerminalUtils.CreateTerminalKeyword(word, defaultVerb: buy);
                terminal.terminalNodes.allKeywords = terminal.terminalNodes.allKeywords.Append(keyword).ToArray();
                buy.compatibleNouns = buy.compatibleNouns.Append(new CompatibleNoun(keyword, request)).ToArray();
                if (r.InfoNode != null) info.compatibleNouns = info.compatibleNouns.Append(new CompatibleNoun(keyword, r.InfoNode)).ToArray();
            }
        }
    }

    [HarmonyPatch(typeof(Terminal), "Awake")]
    internal static class TerminalAwakePatch
    {
        [HarmonyPostfix]
        private static void Postfix(Terminal __instance) { Unlockables.AddToTerminal(__instance); }
    }

    /// <summary>The library's own plugin: installs its hooks when BepInEx loads it.</summary>
    [BepInEx.BepInPlugin("evaisa.lethallib", "LethalLib", "0.16.2")]
    public sealed class Plugin : BepInEx.BaseUnityPlugin
    {
        private void Awake() { new Harmony("evaisa.lethallib").PatchAll(typeof(Plugin).Assembly); }
    }
}
