// Stand-in for Jotunn, the modding library: texts fed to the game's Localization, the vanilla-prefabs
// event, custom items put into ObjectDB, and the server's admin settings arriving on a client.
using System;
using System.Collections.Generic;
using System.Linq;
using BepInEx.Configuration;
using Jotunn.Configs;
using Jotunn.Entities;
using UnityEngine;

namespace Jotunn
{
    public static class Main
    {
        public const string ModGuid = "com.jotunn.jotunn";
    }
}

namespace Jotunn.Utils
{
    public enum CompatibilityLevel { NotEnforced, VersionCheckOnly, EveryoneMustHaveMod, ClientMustHaveMod, ServerMustHaveMod }
    public enum VersionStrictness { None, Major, Minor, Patch }

    [AttributeUsage(AttributeTargets.Class)]
    public class NetworkCompatibility : Attribute
    {
        public CompatibilityLevel EnforceModOnClients { get; }
        public VersionStrictness EnforceSameVersion { get; }
        public NetworkCompatibility(CompatibilityLevel enforceMod, VersionStrictness enforceVersion)
        {
            EnforceModOnClients = enforceMod;
            EnforceSameVersion = enforceVersion;
        }
    }
}

namespace Jotunn.Configs
{
    /// <summary>Tags a setting; IsAdminOnly ones are the server's to set.</summary>
    public class ConfigurationManagerAttributes
    {
        public bool? IsAdminOnly;
    }
}

namespace Jotunn.Entities
{
    public class CustomLocalization
    {
        public void AddTranslation(string language, Dictionary<string, string> tokenValue) =>
            Localization.AddWords(language, tokenValue);
    }

    /// <summary>A new item cloned from a vanilla one, with item data of its own.</summary>
    public class CustomItem
    {
        public GameObject ItemPrefab { get; }
        public ItemDrop ItemDrop { get; }

        public CustomItem(string name, string basePrefabName)
        {
            ItemPrefab = Managers.PrefabManager.Instance.CreateClonedPrefab(name, basePrefabName);
            ItemDrop = ItemPrefab != null ? ItemPrefab.GetComponent<ItemDrop>() : null;
            if (ItemDrop != null) ItemDrop.m_itemData.m_dropPrefab = ItemPrefab;
        }
    }
}

namespace Jotunn.Managers
{
    public class LocalizationManager
    {
        public static LocalizationManager Instance { get; } = new LocalizationManager();
        public CustomLocalization GetLocalization() => new CustomLocalization();
    }

    public class PrefabManager
    {
        public static PrefabManager Instance { get; } = new PrefabManager();
        public static event Action OnVanillaPrefabsAvailable;
        private readonly List<GameObject> _prefabs = new List<GameObject>();
        private GameObject _container;

        /// <summary>Raised by the host once the game's prefabs exist.</summary>
        internal void VanillaPrefabsAvailable(GameObject container, IEnumerable<GameObject> prefabs)
        {
            _container = container;
            _prefabs.AddRange(prefabs);
            OnVanillaPrefabsAvailable?.Invoke();
        }

        public GameObject GetPrefab(string name) => _prefabs.LastOrDefault(p => p != null && p.name == name);

        public GameObject CreateClonedPrefab(string name, string baseName)
        {
            var from = GetPrefab(baseName);
            if (from == null) return null;
            var clone = UnityEngine.Object.Instantiate(from, _container.transform);
            clone.name = name;
            _prefabs.Add(clone);
            return clone;
        }
    }

    public class ItemManager
    {
        public static ItemManager Instance { get; } = new ItemManager();
        private readonly List<CustomItem> _items = new List<CustomItem>();

        public bool AddItem(CustomItem customItem)
        {
            if (customItem?.ItemPrefab == null) return false;
            _items.Add(customItem);
            return true;
        }

        /// <summary>Called from ObjectDB.Awake, before its postfixes: the custom items join the game.</summary>
        internal void Register(ObjectDB db)
        {
            foreach (var item in _items)
            {
                if (!db.m_items.Contains(item.ItemPrefab)) db.m_items.Add(item.ItemPrefab);
                if (ZNetScene.instance != null && !ZNetScene.instance.m_prefabs.Contains(item.ItemPrefab))
                    ZNetScene.instance.m_prefabs.Add(item.ItemPrefab);
            }
        }
    }

    public static class GUIManager
    {
        /// <summary>The stand-in host is a client with a screen, never a dedicated server.</summary>
        public static bool IsHeadless() => false;
    }

    public class ConfigurationSynchronizationEventArgs : EventArgs { }

    public class SynchronizationManager
    {
        public static SynchronizationManager Instance { get; } = new SynchronizationManager();
        public static event EventHandler<ConfigurationSynchronizationEventArgs> OnConfigurationSynchronized;

        /// <summary>The server's admin values arrive: each admin-only setting named takes its value, then
        /// the event is raised.</summary>
        public void ReceiveAdminValues(ConfigFile config, IEnumerable<(string section, string key, string value)> values)
        {
            foreach (var (section, key, value) in values)
                if (config[section, key] is ConfigEntryBase e
                    && e.Description.Tags.OfType<ConfigurationManagerAttributes>().Any(a => a.IsAdminOnly == true))
                    e.SetSerializedValue(value);
            OnConfigurationSynchronized?.Invoke(this, new ConfigurationSynchronizationEventArgs());
        }
    }
}
