// Stand-in for RoR2's network manager (one local host) and the HG helper library.
using System;
using System.Collections.Generic;
using UnityEngine;
using UnityEngine.Networking;

namespace RoR2.Networking
{
    public class NetworkManagerSystem : NetworkManager
    {
        public static NetworkManagerSystem instance => singleton as NetworkManagerSystem;
        public float serverFixedTime => Time.fixedTime;
        public float unpredictedServerFixedTime => Time.fixedTime;
        public float serverFixedTimeOffset => 0f;
        public bool isHost => NetworkServer.active && NetworkClient.active;
        public static event Action onStartHostGlobal;
        public static event Action onStopHostGlobal;

        public static NetworkManagerSystem Ensure()
        {
            if (singleton is NetworkManagerSystem existing && existing) return existing;
            var go = new GameObject("NetworkManager");
            DontDestroyOnLoad(go);
            var system = go.AddComponent<NetworkManagerSystem>();
            singleton = system;
            return system;
        }

        internal static void RaiseStartHost() => onStartHostGlobal?.Invoke();
        internal static void RaiseStopHost() => onStopHostGlobal?.Invoke();
    }
}

namespace HG
{
    public static class ArrayUtils
    {
        public static void ArrayAppend<T>(ref T[] array, in T value)
        {
            Array.Resize(ref array, (array?.Length ?? 0) + 1);
            array[array.Length - 1] = value;
        }

        public static void ArrayAppend<T>(ref T[] array, T[] values)
        {
            foreach (var v in values) ArrayAppend(ref array, v);
        }

        public static void ArrayInsert<T>(ref T[] array, int position, in T value)
        {
            var list = new List<T>(array ?? new T[0]);
            list.Insert(position, value);
            array = list.ToArray();
        }

        public static void ArrayRemoveAtAndResize<T>(ref T[] array, int position, int count = 1)
        {
            var list = new List<T>(array);
            list.RemoveRange(position, count);
            array = list.ToArray();
        }

        public static T GetSafe<T>(T[] array, int index) => array != null && index >= 0 && index < array.Length ? array[index] : default;
        public static T GetSafe<T>(T[] array, int index, in T defaultValue) => array != null && index >= 0 && index < array.Length ? array[index] : defaultValue;
        public static bool IsInBounds<T>(T[] array, int index) => array != null && index >= 0 && index < array.Length;
        public static T[] Clone<T>(T[] src) => (T[])src?.Clone();
        public static void SetAll<T>(T[] array, in T value)
        {
            for (int i = 0; i < array.Length; i++) array[i] = value;
        }
    }

    public static class ListUtils
    {
        public static T GetSafe<T>(IList<T> list, int index) => list != null && index >= 0 && index < list.Count ? list[index] : default;
    }
}
