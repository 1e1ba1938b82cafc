/*
 * Carries two one-purpose messages over Unity's HLAPI. A client sends flight state for a body to
 * the server, and the server hands it to that body's controller together with the sending
 * connection. The server broadcasts melee sound kinds with a rising sequence to every client, and
 * each client plays them on the body's audio component. Install must run first; from then on, each
 * application update registers handlers for a newly active server and for clients not seen before.
 */
using System.Collections.Generic;
using System.IO;
using UnityEngine;
using UnityEngine.Networking;
using RoR2;

namespace EvriNia
{
    // One-purpose messages for flight state and melee sounds of running bodies.
    internal sealed class CML2FlightMessage:MessageBase
    {
        public NetworkInstanceId body;
        public bool active;
        public uint sequence;
        public uint activation;
        /// <summary>
        /// Writes are read back in the same order by Deserialize; changing one side alone breaks
        /// the other.
        /// </summary>
        public override void Serialize(NetworkWriter w){w.Write(body);w.Write(active);w.Write(sequence);w.Write(activation);}
        public override void Deserialize(NetworkReader r){body=r.ReadNetworkId();active=r.ReadBoolean();sequence=r.ReadUInt32();activation=r.ReadUInt32();}
    }
    internal sealed class CML2SoundMessage:MessageBase
    {
        public NetworkInstanceId body;
        public byte kind;
        public uint sequence;
        public override void Serialize(NetworkWriter w){w.Write(body);w.Write(kind);w.Write(sequence);}
        public override void Deserialize(NetworkReader r){body=r.ReadNetworkId();kind=r.ReadByte();sequence=r.ReadUInt32();}
    }
    internal static class CML2Wire
    {
        const short FlightId=27983,SoundId=27984;
        /// <summary>
        /// Remembers clients that already have the sound handler; HashSet.Add returns false for
        /// repeats, so each client registers only once.
        /// </summary>
        static readonly HashSet<NetworkClient> clients=new HashSet<NetworkClient>();
        static bool serverRegistered;static uint soundSequence;
        public static bool Diagnostics;
        public static void Install()
        {
            // Diagnostics is true only when the marker file exists.
            Diagnostics=File.Exists(Path.Combine(SasukeVisual.Assets,"RUN_POLISH_TEST"));
            RoR2Application.onUpdate+=Update;
        }

        static void Update()
        {
            if(NetworkServer.active&&!serverRegistered)
            {
                NetworkServer.RegisterHandler(FlightId,n=>{
                    CML2FlightMessage m=n.ReadMessage<CML2FlightMessage>();
                    GameObject body=NetworkServer.FindLocalObject(m.body);
                    if(body)body.GetComponent<CML2Controller>()?.ReceiveFlight(m.active,m.sequence,m.activation,n.conn);
                });
                serverRegistered=true;
            }
            // Clearing the flag once the server stops lets a later server session register the
            // flight handler again.
            if(!NetworkServer.active)serverRegistered=false;
            foreach(NetworkClient client in NetworkClient.allClients)
            {
                if(!clients.Add(client))continue;
                client.RegisterHandler(SoundId,n=>{
                    CML2SoundMessage m=n.ReadMessage<CML2SoundMessage>();
                    GameObject body=ClientScene.FindLocalObject(m.body);
                    if(body)body.GetComponent<SasukeAudio>()?.Melee(m.kind,m.sequence);
                });
            }
        }

        public static void SendFlight(CML2Controller c,bool active,uint sequence)
        {
            // Send over the first connected client only.
            foreach(NetworkClient client in NetworkClient.allClients)
            {
                if(!client.isConnected)continue;
                // Sends the controller's activation serial together with state and sequence, for
                // the server-side controller.
                client.Send(FlightId,new CML2FlightMessage{body=c.netId,active=active,sequence=sequence,activation=c.activationSerial});
                return;
            }
        }
        public static void Melee(CharacterBody body,byte kind)
        {
            // Only a running server sends. The sequence goes up by one per sound, so the first
            // sound carries 1.
            if(NetworkServer.active)NetworkServer.SendToAll(SoundId,new CML2SoundMessage{body=body.GetComponent<NetworkIdentity>().netId,kind=kind,sequence=++soundSequence});
        }
    }
}
