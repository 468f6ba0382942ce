// Stand-in for Jotunn, the modding library: its GUID, the network-compatibility attribute, config
// manager tags, prefab cloning and registration, the two registration events (raised by the host)
// and custom localization that feeds the game's Localization.
using System;
using System.Collections.Generic;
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
    public class NetworkCompatibilityAttribute : Attribute
    {
        public CompatibilityLevel EnforceModOnClients { get; }
        public VersionStrictness EnforceSameVersion { get; }

        public NetworkCompatibilityAttribute(CompatibilityLevel enforceModOnClients, VersionStrictness enforceSameVersion)
        {
            EnforceModOnClients = enforceModOnClients;
            EnforceSameVersion = enforceSameVersion;
        }
    }
}

namespace Jotunn.Configs
{
    public class ConfigurationManagerAttributes
    {
        public bool? IsAdminOnly;
    }
}

namespace Jotunn.Entities
{
    public class CustomLocalization
    {
        /// <summary>English words reach the game's Localization at once; the game runs in English here.</summary>
        public void AddTranslation(ref string language, Dictionary<string, string> words)
        {
            if (language != "English") return;
            foreach (var pair in words) Localization.instance.AddWord(pair.Key, pair.Value);
        }
    }
}

namespace Jotunn.Managers
{
    public class PrefabManager
    {
        public static PrefabManager Instance { get; } = new PrefabManager();
        public static event Action OnVanillaPrefabsAvailable;

        /// <summary>Raised by the host once the game's prefabs exist.</summary>
        public static void InvokeOnVanillaPrefabsAvailable() { OnVanillaPrefabsAvailable?.Invoke(); }

        private GameObject _container;

        /// <summary>A copy of a scene prefab, kept inactive under a hidden holder so it stays a prefab.</summary>
        public GameObject CreateClonedPrefab(string name, string baseName)
        {
            GameObject source = ZNetScene.instance ? ZNetScene.instance.GetPrefab(baseName) : null;
            if (!source) return null;
            if (!_container)
            {
                _container = new GameObject("Prefabs");
                _container.SetActive(false);
            }
            GameObject clone = UnityEngine.Object.Instantiate(source, _container.transform);
            clone.name = name;
            return clone;
        }

        public void AddPrefab(GameObject prefab)
        {
            if (!ZNetScene.instance.m_prefabs.Contains(prefab)) ZNetScene.instance.m_prefabs.Add(prefab);
        }
    }

    public class PieceManager
    {
        public static event Action OnPiecesRegistered;

        /// <summary>Raised by the host once pieces are registered.</summary>
        public static void InvokeOnPiecesRegistered() { OnPiecesRegistered?.Invoke(); }
    }

    public class LocalizationManager
    {
        private readonly CustomLocalization _localization = new CustomLocalization();
        public static LocalizationManager Instance { get; } = new LocalizationManager();
        public CustomLocalization GetLocalization() { return _localization; }
    }
}
