/*
 * Moves a stream emitter from source to destination over duration. When it arrives, it stops the
 * stream, plays the patch with 8 extra particles, destroys the stream 0.4 s later and removes
 * itself. If world geometry blocks the straight path, the stream starts at fallback instead.
 */
namespace EvriNia
{
    using EntityStates; using RoR2; using UnityEngine;

    public sealed class CML2BurnFeed : MonoBehaviour
    {
        public ParticleSystem patch; public Vector3 source, fallback, destination; public float duration; ParticleSystem stream; float begin; bool arrived;
        void Start(){begin=Time.time;if(Physics.Linecast(source,destination,LayerIndex.world.mask,QueryTriggerInteraction.Ignore)){source=fallback;}stream=SasukeStormFire.GroundStream(gameObject);stream.transform.position=source;stream.Play();}
        void Update(){if(arrived)return;float k=Mathf.Clamp01((Time.time-begin)/duration);stream.transform.position=Vector3.Lerp(source,destination,k);if(k>=1){arrived=true;stream.Stop(false,ParticleSystemStopBehavior.StopEmitting);if(patch){patch.Play();patch.Emit(8);}Object.Destroy(stream.gameObject,.4f);Object.Destroy(this);}}
    }
}
