// Small working replacement for R2API's NetworkingAPI: messages are written and read back through the engine's NetworkWriter/NetworkReader and delivered on this one host.
using System;
using System.Collections.Generic;
using UnityEngine;
using UnityEngine.Networking;

namespace R2API.Networking.Interfaces
{
    public interface ISerializableObject
    {
        void Serialize(NetworkWriter writer);
        void Deserialize(NetworkReader reader);
    }

    public interface INetMessage : ISerializableObject
    {
        void OnReceived();
    }

    public interface INetRequest<TRequest, TReply> : ISerializableObject
        where TRequest : INetRequest<TRequest, TReply>
        where TReply : INetRequestReply<TRequest, TReply>
    {
        TReply OnRequestReceived();
    }

    public interface INetRequestReply<TRequest, TReply> : ISerializableObject
        where TRequest : INetRequest<TRequest, TReply>
        where TReply : INetRequestReply<TRequest, TReply>
    {
        void OnReplyReceived();
    }

    public interface INetCommand
    {
        void OnReceived();
    }

    public static class NetMessageExtensions
    {
        public static void Send(this INetMessage message, NetworkDestination destination) => NetworkingAPI.Deliver(message, destination);

        public static void Send(this INetMessage message, NetworkConnection target) => NetworkingAPI.Deliver(message, NetworkDestination.Clients);

        public static void Send(this INetCommand command, NetworkDestination destination) => NetworkingAPI.DeliverCommand(command, destination);
    }
}

namespace R2API.Networking
{
    using R2API.Networking.Interfaces;

    [Flags]
    public enum NetworkDestination : byte
    {
        Clients = 1,
        Server = 2,
    }

    public static class NetworkingAPI
    {
        static readonly Dictionary<Type, int> messageTypes = new Dictionary<Type, int>();
        public static readonly List<(Type type, NetworkDestination destination, int bytes)> delivered = new List<(Type, NetworkDestination, int)>();
        public static bool Loaded => true;

        public static bool RegisterMessageType<TMessage>() where TMessage : INetMessage, new()
        {
            var type = typeof(TMessage);
            if (messageTypes.ContainsKey(type)) return false;
            messageTypes[type] = type.FullName.GetHashCode();
            return true;
        }

        public static bool RegisterCommandType<TCommand>() where TCommand : INetCommand, new()
        {
            var type = typeof(TCommand);
            if (messageTypes.ContainsKey(type)) return false;
            messageTypes[type] = type.FullName.GetHashCode();
            return true;
        }

        public static bool IsRegistered(Type type) => messageTypes.ContainsKey(type);

        // The host is server and client at once: the message crosses the "wire" (written, then read into a new instance) and is received here.
        internal static void Deliver(INetMessage message, NetworkDestination destination)
        {
            if (!NetworkServer.active && !NetworkClient.active)
            {
                Debug.LogWarning("NetworkingAPI: no network is active; message " + message.GetType().Name + " not sent");
                return;
            }
            var type = message.GetType();
            if (!messageTypes.ContainsKey(type)) Debug.LogWarning("NetworkingAPI: message type " + type.FullName + " was not registered");
            var writer = new NetworkWriter();
            message.Serialize(writer);
            var bytes = writer.ToArray();
            var copy = (INetMessage)Activator.CreateInstance(type);
            copy.Deserialize(new NetworkReader(bytes));
            delivered.Add((type, destination, bytes.Length));
            try { copy.OnReceived(); }
            catch (Exception e) { EngineLoop.LogException(e); }
        }

        internal static void DeliverCommand(INetCommand command, NetworkDestination destination)
        {
            if (!NetworkServer.active && !NetworkClient.active) return;
            delivered.Add((command.GetType(), destination, 0));
            try { command.OnReceived(); }
            catch (Exception e) { EngineLoop.LogException(e); }
        }
    }
}
