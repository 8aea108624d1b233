// Replacement of the animal leash plug-in (zap.animalleash): leads tame animals on a leash item.
// Written from the monster leash's calls and patches; the monster leash is built on it.
using System.Collections.Generic;
using AnimalLeash.Gameplay;
using BepInEx;
using HarmonyLib;
using Jotunn.Managers;

namespace AnimalLeash
{
    [BepInPlugin(Guid, "AnimalLeash", "1.0.0")]
    [BepInDependency(Jotunn.Main.ModGuid)]
    public class AnimalLeashPlugin : BaseUnityPlugin
    {
        public const string Guid = "zap.animalleash";
        internal static BepInEx.Logging.ManualLogSource Log;

        private void Awake()
        {
            Log = Logger;
            Texts.Register();
            PrefabManager.OnVanillaPrefabsAvailable += Items.Register;
            new Harmony(Guid).PatchAll(typeof(AnimalLeashPlugin).Assembly);
        }

        /// <summary>Requests left unanswered are settled every frame; each leash leads on its own.</summary>
        private void Update() => Leash.TickWaiting();
    }

    /// <summary>The animal leash's texts, English and German.</summary>
    public static class Texts
    {
        private static readonly (string Token, string English, string German)[] All =
        {
            ("al_item_red", "Red leash", "Rote Leine"),
            ("al_item_chain", "Chain leash", "Kettenleine"),
            ("al_item_bronze", "Bronze chain", "Bronzekette"),
            ("al_item_gleipnirlook", "Black chain", "Schwarze Kette"),
            ("al_item_desc", "A leash to lead a tame animal.", "Eine Leine, um ein zahmes Tier zu führen."),
            ("al_tt_use", "Use it from the hotbar on a tame animal. Tied fast it reaches {0} m.",
                "Benutze sie aus der Schnellleiste an einem zahmen Tier. Angebunden reicht sie {0} m."),
            ("al_msg_tame", "Only a tame animal takes this leash ({0})", "Nur ein zahmes Tier nimmt diese Leine ({0})"),
            ("al_msg_worn", "{0} is on a leash already", "{0} ist schon angeleint"),
            ("al_hover_led", "On the leash of {0}", "An der Leine von {0}"),
            ("al_hover_takeoff", "[<color=yellow><b>E</b></color>] Take the leash off", "[<color=yellow><b>E</b></color>] Leine abnehmen")
        };

        internal static void Register()
        {
            var en = new Dictionary<string, string>();
            var de = new Dictionary<string, string>();
            foreach (var (token, e, g) in All) { en[token] = e; de[token] = g; }
            var loc = LocalizationManager.Instance.GetLocalization();
            loc.AddTranslation("English", en);
            loc.AddTranslation("German", de);
        }

        public static string T(string token, params object[] args) =>
            string.Format(Localization.instance.Localize("$" + token), args);
    }
}
