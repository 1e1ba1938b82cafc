// Stand-in for RoR2's chat, infinite-tower run, lobby preview displays, and director core.
using System;
using System.Collections.Generic;
using RoR2.UI;
using UnityEngine;

namespace RoR2
{
    /// <summary>
    /// Chat messages are formatted from tokens through Language and appended to an in-memory log,
    /// written to the Unity console, with listeners notified; broadcasting only adds locally. A bad
    /// format string keeps the unformatted text.
    /// </summary>
    public static class Chat
    {
        public abstract class ChatMessageBase
        {
            public abstract string ConstructChatString();
        }

        public class SimpleChatMessage : ChatMessageBase
        {
            public string baseToken;
            public string[] paramTokens;

            public override string ConstructChatString()
            {
                var text = Language.GetString(baseToken);
                if (paramTokens != null && paramTokens.Length > 0)
                {
                    var args = Array.ConvertAll(paramTokens, t => (object)Language.GetString(t));
                    try { text = string.Format(text, args); }
                    catch (FormatException) { }
                }
                return text;
            }
        }

        public static readonly List<string> log = new List<string>();
        public static event Action onChatChanged;
        public static IReadOnlyList<string> readOnlyLog => log;

        public static void AddMessage(string message)
        {
            log.Add(message);
            Debug.Log("[Chat] " + message);
            onChatChanged?.Invoke();
        }

        public static void AddMessage(ChatMessageBase message) => AddMessage(message.ConstructChatString());
        public static void SendBroadcastChat(ChatMessageBase message) => AddMessage(message);
    }

    public class InfiniteTowerRun : Run
    {
        public int waveIndex;
    }

    public class CharacterSelectSurvivorPreviewDisplayController : MonoBehaviour
    {
        public GameObject bodyPrefab;
        public NetworkUser networkUser;
    }

    public class GenericDisplayNameProvider : MonoBehaviour
    {
        public string displayToken;
    }

    public class DirectorCore : MonoBehaviour
    {
        public static DirectorCore instance { get; private set; }
        protected void Awake() => instance = this;
        protected void OnDestroy()
        {
            if (instance == this) instance = null;
        }
    }
}
