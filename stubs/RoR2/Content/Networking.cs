// Stand-in for RoR2's network manager (one local host) and the HG helper library.
using System;
using System.Collections.Generic;
using UnityEngine;
using UnityEngine.Networking;

namespace RoR2.Networking
{
    /// <summary>
    /// Makes or reuses one persistent singleton network manager; server time is Time.fixedTime.
    /// </summary>
    public class NetworkManagerSystem : NetworkManager
    {
        public static NetworkManagerSystem instance => singleton as NetworkManagerSystem;
        public float serverFixedTime => Time.fixedTime;

        public static NetworkManagerSystem Ensure()
        {
            if (singleton is NetworkManagerSystem existing && existing) return existing;
            var go = new GameObject("NetworkManager");
            DontDestroyOnLoad(go);
            var system = go.AddComponent<NetworkManagerSystem>();
            singleton = system;
            return system;
        }
    }
}

namespace HG
{
    public static class ListUtils
    {
    }
}
