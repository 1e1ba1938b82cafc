// Stand-in for the VRAPI mod library: VR and motion controls are off; registrations are only kept.
using System;
using System.Collections.Generic;
using UnityEngine;

namespace VRAPI
{
    public static class VR
    {
        public static bool enabled;
        public static readonly List<Type> vignetteStates = new List<Type>();
        public static void AddVignetteState(Type stateType) => vignetteStates.Add(stateType);
    }

    public static class MotionControls
    {
        public static bool enabled;
        public static readonly List<GameObject> handPrefabs = new List<GameObject>();
        public static void AddHandPrefab(GameObject prefab) => handPrefabs.Add(prefab);
    }
}
