// Stand-in for the game's terminal: nodes, keywords and nouns, credits, and the typed-word resolution.
using System.Collections.Generic;
using System.Linq;
using System.Runtime.CompilerServices;
using UnityEngine;

public class TerminalNode : ScriptableObject
{
    public string displayText = "";
    public bool clearPreviousText;
    public int maxCharactersToType = 25;
    public int itemCost;
    public int shipUnlockableID = -1;
    public bool buyUnlockable;
    public bool isConfirmationNode;
    public CompatibleNoun[] terminalOptions = new CompatibleNoun[0];
}

public class TerminalKeyword : ScriptableObject
{
    public string word = "";
    public bool isVerb;
    public CompatibleNoun[] compatibleNouns = new CompatibleNoun[0];
    public TerminalNode specialKeywordResult;
    public TerminalKeyword defaultVerb;
}

public class CompatibleNoun
{
    public TerminalKeyword noun;
    public TerminalNode result;
    public CompatibleNoun(TerminalKeyword noun, TerminalNode result) { this.noun = noun; this.result = result; }
}

public class TerminalNodesList : ScriptableObject
{
    public TerminalKeyword[] allKeywords = new TerminalKeyword[0];
    public List<TerminalNode> specialNodes = new List<TerminalNode>();
}

/// <summary>
/// A typed sentence resolves, in order: an option of the node on screen (confirm/deny), a verb
/// with one of its compatible nouns, a noun through its default verb, or a keyword's own special
/// result. Anything else gives the ParserError node.
/// </summary>
public class Terminal : MonoBehaviour
{
    public TerminalNodesList terminalNodes;
    public int groupCredits = 1000;
    public string currentText = "";
    public TerminalNode currentNode;

    /// <summary>
    /// Empty in this stub, whereas the game's Terminal sets up its screen and state in Awake and
    /// Start.
    /// </summary>
    [MethodImpl(MethodImplOptions.NoInlining)] private void Awake() { }
    [MethodImpl(MethodImplOptions.NoInlining)] private void Start() { }

    /// <summary>Submits one typed line and returns the text the screen shows.</summary>
    public string Submit(string sentence)
    {
        TerminalNode node = ParsePlayerSentence(sentence);
        LoadNewNode(node);
        return currentText;
    }

    public TerminalNode ParsePlayerSentence(string sentence)
    {
        string[] words = sentence.Trim().ToLowerInvariant().Split(new[] { ' ' }, System.StringSplitOptions.RemoveEmptyEntries);
        if (words.Length == 0) return Special("ParserError");
        if (currentNode != null && currentNode.isConfirmationNode)
        {
            CompatibleNoun option = currentNode.terminalOptions.FirstOrDefault(o => o.noun != null && o.noun.word.StartsWith(words[0]));
            if (option != null) return option.result;
        }
        TerminalKeyword first = Find(words[0]);
        if (first == null) return Special("ParserError");
        if (first.isVerb)
        {
            TerminalKeyword noun = words.Length > 1 ? Find(words[1]) : null;
            CompatibleNoun match = noun == null ? null : first.compatibleNouns.FirstOrDefault(n => n.noun == noun);
            return match != null ? match.result : Special("ParserError");
        }
        if (first.defaultVerb != null)
        {
            CompatibleNoun match = first.defaultVerb.compatibleNouns.FirstOrDefault(n => n.noun == first);
            if (match != null) return match.result;
        }
        return first.specialKeywordResult ?? Special("ParserError");
    }

    public void LoadNewNode(TerminalNode node)
    {
        if (node == null) return;
        currentNode = node;
        if (node.buyUnlockable && node.shipUnlockableID >= 0)
        {
            StartOfRound round = StartOfRound.Instance;
            UnlockableItem item = round.unlockablesList.unlockables[node.shipUnlockableID];
            if (item.hasBeenUnlockedByPlayer && !item.inStorage) { currentNode = node = Special("AlreadyUnlocked"); }
            else if (groupCredits < node.itemCost) { currentNode = node = Special("NotEnoughCredits"); }
            else
            {
                groupCredits -= node.itemCost;
                round.BuyShipUnlockable(node.shipUnlockableID);
            }
        }
        string text = node.displayText.Replace("[totalCost]", "$" + node.itemCost).Replace("[playerCredits]", "$" + groupCredits);
        currentText = TextPostProcess(text, node);
    }

    /// <summary>
    /// Returns the text unchanged in this stub; the game's TextPostProcess replaces many more
    /// bracketed tokens in the node text.
    /// </summary>
    [MethodImpl(MethodImplOptions.NoInlining)] public string TextPostProcess(string modifiedDisplayText, TerminalNode node) => modifiedDisplayText;

    private TerminalKeyword Find(string word) =>
        terminalNodes.allKeywords.FirstOrDefault(k => k.word == word) ?? (word.Length >= 3 ? terminalNodes.allKeywords.FirstOrDefault(k => k.word.StartsWith(word)) : null);

    private TerminalNode Special(string name) => terminalNodes.specialNodes.FirstOrDefault(n => n.name == name);
}
