// Small working replacement for R2API's LanguageAPI, PrefabAPI and SoundAPI: tokens go to the game's Language, clones become prefabs, banks are handed to Wwise.
using System;
using System.Collections.Generic;
using System.IO;
using System.Security.Cryptography;
using System.Text;
using RoR2;
using UnityEngine;
using UnityEngine.Networking;

namespace R2API
{
    public static class LanguageAPI
    {
        public const string DefaultLanguage = "en";

        static readonly HashSet<string> specificEnglish = new HashSet<string>();

        // Without a language the token is generic: it lands in English (which every language falls back to) unless English has its own text for it.
        public static void Add(string key, string value)
        {
            if (string.IsNullOrEmpty(key) || specificEnglish.Contains(key)) return;
            RoR2.Language.AddToken(DefaultLanguage, key, value);
        }

        public static void Add(string key, string value, string language)
        {
            if (string.IsNullOrEmpty(key)) return;
            if (string.IsNullOrEmpty(language)) { Add(key, value); return; }
            if (language == DefaultLanguage) specificEnglish.Add(key);
            RoR2.Language.AddToken(language, key, value);
        }

        public static void Add(Dictionary<string, string> tokenDictionary)
        {
            foreach (var kv in tokenDictionary) Add(kv.Key, kv.Value);
        }

        public static void Add(Dictionary<string, string> tokenDictionary, string language)
        {
            foreach (var kv in tokenDictionary) Add(kv.Key, kv.Value, language);
        }

    }

    public static class PrefabAPI
    {
        static GameObject parent;
        public static readonly List<GameObject> networkPrefabs = new List<GameObject>();

        // Clones live under an inactive prefab holder, so their Awake never runs and they stay out of the scene.
        static Transform Parent
        {
            get
            {
                if (!parent)
                {
                    parent = new GameObject("R2API_PrefabParent");
                    EngineLoop.MakePrefab(parent);
                }
                return parent.transform;
            }
        }

        public static GameObject InstantiateClone(this GameObject g, string nameToSet) => InstantiateClone(g, nameToSet, true);

        public static GameObject InstantiateClone(this GameObject g, string nameToSet, bool registerNetwork)
        {
            var prefab = UnityEngine.Object.Instantiate(g, Parent);
            prefab.name = nameToSet;
            if (registerNetwork) RegisterNetworkPrefab(prefab);
            return prefab;
        }

        // Gives the prefab a NetworkIdentity with an asset id hashed from its name and registers it with the client scene.
        public static void RegisterNetworkPrefab(this GameObject g)
        {
            if (!g) return;
            if (!g.GetComponent<NetworkIdentity>()) g.AddComponent<NetworkIdentity>();
            using (var md5 = MD5.Create())
            {
                var hash = md5.ComputeHash(Encoding.UTF8.GetBytes(g.name + "R2API"));
                var hex = new StringBuilder(32);
                foreach (var b in hash) hex.Append(b.ToString("x2"));
                ClientScene.RegisterPrefab(g, NetworkHash128.Parse(hex.ToString()));
            }
            if (!networkPrefabs.Contains(g)) networkPrefabs.Add(g);
        }
    }

    public static class SoundAPI
    {
        public static class SoundBanks
        {
            public static readonly Dictionary<uint, string> loaded = new Dictionary<uint, string>();
            static int memoryBanks;

            // Loads a bank from memory (the bytes are recorded, not played) and returns its id.
            public static uint Add(byte[] bank)
            {
                string name = "R2API_MemoryBank" + (++memoryBanks) + "_" + (bank?.Length ?? 0);
                AkSoundEngine.LoadBankFromMemory(name, bank, out uint id);
                loaded[id] = name;
                return id;
            }

            public static uint Add(string path)
            {
                var result = AkSoundEngine.LoadBank(path, out uint id);
                if (result != AKRESULT.AK_Success && result != AKRESULT.AK_BankAlreadyLoaded) return 0;
                loaded[id] = path;
                return id;
            }
        }
    }
}
