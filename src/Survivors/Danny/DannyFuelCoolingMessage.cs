/*
 * Server-to-client message naming a character by network ID. On the client with authority over
 * that body, Kind 0 vents 2 heat from its jetpack and any other Kind plays a burst-hit sound.
 * Serialize and Deserialize must keep the same order: ID first, then the kind byte.
 */
using R2API.Networking.Interfaces;
using RoR2;
using UnityEngine;
using UnityEngine.Networking;

namespace EvriNia.Survivors.Danny
{
    public sealed class DannyFuelCoolingMessage : INetMessage, ISerializableObject
    {
        public NetworkInstanceId Owner;
        public byte Kind;
        public void Serialize(NetworkWriter writer) { writer.Write(Owner); writer.Write(Kind); }
        public void Deserialize(NetworkReader reader) { Owner = reader.ReadNetworkId(); Kind = reader.ReadByte(); }
        public void OnReceived()
        {
            var o = ClientScene.FindLocalObject(Owner);
            if (!o) return;
            var body = o.GetComponent<CharacterBody>();
            // Only the client with effective authority acts, so every other client that receives
            // the message ignores it.
            if (body && body.hasEffectiveAuthority)
            {
                var jet = o.GetComponent<DannyJetpack>();
                if (jet)
                {
                    if (Kind == 0)
                    {
                        jet.Heat.Vent(2f);
                    }
                    else jet.PlayOneShot("deadpack_thrower_burst_hit_01");
                }
            }
        }
    }
}
