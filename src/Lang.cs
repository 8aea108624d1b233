/*
 * Holds the mod's English and German texts keyed by token and registers both languages with
 * Jotunn's localization once at startup. L localizes a string that already contains `$` tokens. T
 * adds the `$` prefix itself and fills `{n}` placeholders with its arguments. Both fall back to
 * the unlocalized input while the game's Localization instance does not exist yet.
 */
using System;
using System.Collections.Generic;
using Jotunn.Managers;

namespace MonsterLeash;

public static class Lang
{
    /// <summary>
    /// Placeholders are positional. ml_msg_weaken uses {0} and {2}, so a caller must pass at least
    /// three arguments. With fewer, string.Format throws and T returns the text with its
    /// placeholders unfilled.
    /// </summary>
    private static readonly (string Token, string English, string German)[] Texts =
    {
        ("ml_item_leash", "Monster leash", "Monsterleine"),
        ("ml_item_leash_desc",
            "A chain of black metal with a spiked iron collar, made to hold what was never tame. "
            + "Upgrade it rank by rank with the materials of each land, and it holds ever greater beasts "
            + "– at the last rank it is Gleipnir, the fetter that bound Fenrir.",
            "Eine Kette aus Schwarzmetall mit einem eisernen Stachelhalsband, gemacht für das, was "
            + "nie zahm war. Werte sie Rang um Rang mit den Stoffen jedes Landes auf, und sie hält immer "
            + "größere Bestien – im letzten Rang ist sie Gleipnir, die Fessel, die Fenrir hielt."),
        ("ml_tt_rank", "<color=orange>Rank {0} of {1}</color>", "<color=orange>Rang {0} von {1}</color>"),
        ("ml_tt_gleipnir", "<color=orange>Rank {0} of {1} – Gleipnir</color>",
            "<color=orange>Rang {0} von {1} – Gleipnir</color>"),
        ("ml_tt_use", "Use it from the hotbar while you look at a creature, wild or tame. "
            + "Tied fast it reaches {0} m.",
            "Benutze sie aus der Schnellleiste, während du ein Wesen ansiehst, wild oder zahm. "
            + "Angebunden reicht sie {0} m."),
        ("ml_tt_new", "This rank holds: {0}", "Dieser Rang hält: {0}"),
        ("ml_tt_newboss", "Bosses: {0} – only below {1} % health", "Bosse: {0} – nur unter {1} % Leben"),
        ("ml_tt_rule", "A wild creature fights a fresh leash for {0} min. Each rank above the one it needs, "
            + "and every wound you give it, makes it less likely to break free.",
            "Ein wildes Wesen kämpft {0} min gegen eine frische Leine. Jeder Rang über dem nötigen "
            + "und jede Wunde, die du ihm schlägst, macht ein Losreißen unwahrscheinlicher."),
        ("ml_tt_next", "Rank {0}: {1}", "Rang {0}: {1}"),
        ("ml_msg_needmonster", "Only a monster leash holds a wild creature ({0})",
            "Nur eine Monsterleine hält ein wildes Wesen ({0})"),
        ("ml_msg_never", "No leash holds {0}", "Keine Leine hält {0}"),
        ("ml_msg_rank", "Your leash is too weak for {0}: it needs rank {1}",
            "Deine Leine ist zu schwach für {0}: Sie braucht Rang {1}"),
        ("ml_msg_weaken", "Weaken {0} first: below {2} % health", "Schwäche {0} erst: unter {2} % Leben"),
        ("ml_msg_pull", "{0} pulls at the leash!", "{0} zerrt an der Leine!"),
        ("ml_msg_free", "{0} has broken free!", "{0} hat sich losgerissen!"),
        ("ml_msg_subdued", "{0} is subdued", "{0} ist gebändigt"),
        ("ml_hover_struggle", "<color=orange>Fights the leash – {0}</color> · danger: {1}",
            "<color=orange>Wehrt sich – {0}</color> · Ausbruchgefahr: {1}"),
        ("ml_hover_subdued", "<color=#b0b0b0>Subdued (monster leash, rank {0})</color>",
            "<color=#b0b0b0>Gebändigt (Monsterleine, Rang {0})</color>"),
        ("ml_hover_never", "<color=#b0b0b0>No leash holds it</color>", "<color=#b0b0b0>Keine Leine hält es</color>"),
        ("ml_hover_rank", "<color=#e06060>Needs a monster leash of rank {0}</color>",
            "<color=#e06060>Braucht eine Monsterleine von Rang {0}</color>"),
        ("ml_hover_weaken", "<color=orange>Weaken it first: below {0} % health (now {1} %)</color>",
            "<color=orange>Erst schwächen: unter {0} % Leben (jetzt {1} %)</color>"),
        ("ml_hover_usehint", "<color=#b0b0b0>Your monster leash (rank {0}) holds it</color> · danger: {1}",
            "<color=#b0b0b0>Deine Monsterleine (Rang {0}) hält es</color> · Ausbruchgefahr: {1}"),
        ("ml_hover_escaped", "<color=#e06060>Broke free {0}× – weaken it more</color>",
            "<color=#e06060>{0}× losgerissen – schwäche es stärker</color>"),
        ("ml_danger_0", "none", "keine"),
        ("ml_danger_1", "low", "gering"),
        ("ml_danger_2", "medium", "mittel"),
        ("ml_danger_3", "<color=orange>high</color>", "<color=orange>hoch</color>"),
        ("ml_danger_4", "<color=#e06060>very high</color>", "<color=#e06060>sehr hoch</color>")
    };

    public static void Register()
    {
        var loc = LocalizationManager.Instance.GetLocalization();
        var en = new Dictionary<string, string>();
        var de = new Dictionary<string, string>();
        // Tokens are stored without the `$` that T prepends when looking them up. A repeated token
        // would silently overwrite the earlier entry through the indexer rather than throw.
        foreach (var (token, e, g) in Texts)
        {
            en[token] = e;
            de[token] = g;
        }
        loc.AddTranslation("English", en);
        loc.AddTranslation("German", de);
    }

    /// <summary>
    /// The caller supplies the `$`, as in L("$ml_danger_0"), which gives "none" in English.
    /// </summary>
    public static string L(string token) =>
        Localization.instance != null ? Localization.instance.Localize(token) : token;

    public static string T(string token, params object[] args)
    {
        // Before localization exists, the fallback is the bare token without `$`, and it still
        // goes through formatting below.
        var s = Localization.instance != null ? Localization.instance.Localize("$" + token) : token;
        // With no arguments the text is returned unformatted, so any braces in it survive as
        // written.
        if (args == null || args.Length == 0)
            return s;
        try
        {
            // For example, T("ml_msg_rank", "Troll", 5) gives "Your leash is too weak for Troll:
            // it needs rank 5".
            return string.Format(s, args);
        }
        catch (FormatException)
        {
            return s;
        }
    }
}
