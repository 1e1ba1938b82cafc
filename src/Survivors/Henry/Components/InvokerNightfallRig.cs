/*
 * Holds helpers for a Henry variant. InvokerNightfallRig swaps a skinned mesh onto its own proxy
 * joints, built from JSON calibration and posed each LateUpdate from the renderer's original
 * bones; it puts those bones back when another mesh is worn. InvokerItemAnchor fits attached items
 * between models of different height, and InvokerHoverAudio plays a pulsing wind loop.
 * InvokerSummonStageScaling raises a summon's health and damage with each cleared stage through a
 * stat hook.
 */
using System;
using System.IO;
using System.Globalization;
using Newtonsoft.Json;
using RoR2;
using UnityEngine;

namespace EvriNia.Survivors.Henry.Components {
    /// <summary>
    /// The high execution order makes this LateUpdate run after scripts with a lower order, so it
    /// reads bone poses they have already set.
    /// </summary>
    [DefaultExecutionOrder(9990)]
    public sealed class InvokerNightfallRig:MonoBehaviour {
        /// <summary>
        /// binding indexes both defaultBones and the skin's bone array, and parent indexes this
        /// joint list, with a negative value meaning a root. Joints with followsArm blend the
        /// rotations of their parent and armJoint.
        /// </summary>
        [Serializable] public class Joint { public string name;public int binding,parent;public Vector3 sourcePosition,driverPosition;public Quaternion driverRotation,neutralRotation;public bool followsArm;public int armJoint;public float armFraction; }
        [Serializable] public class Calibration { public Joint[] joints;public int bindingCount; }
        public SkinnedMeshRenderer skin;public Transform modelSpace;public Mesh nightMesh;public TextAsset calibration;
        public Transform[] defaultBones;public Transform defaultRootBone;
        /// <summary>
        /// selected is true while the skin uses this rig's bones instead of defaultBones.
        /// </summary>
        private Calibration data;private Transform rigRoot;private Transform[] joints,skinBones;private Vector3[] positions;private Quaternion[] rotations;private bool selected;
        public static InvokerNightfallRig ConfigureForRenderer(SkinnedMeshRenderer renderer,Mesh mesh,TextAsset json){
            // The nearest Animator above the renderer, inactive ones included, provides the space
            // all poses are measured in.
            var driver=renderer.GetComponentInParent<Animator>(true);
            if(!driver)throw new InvalidOperationException("Nightfall motion driver is missing for "+renderer.name+".");
            return Configure(renderer,driver.transform,mesh,json);
        }
        /// <summary>
        /// Reuses an existing rig on the renderer and records the bones the renderer has now, unless
        /// the rig's own bones are in use, so they can be put back when another mesh is worn.
        /// </summary>
        public static InvokerNightfallRig Configure(SkinnedMeshRenderer renderer,Transform space,Mesh mesh,TextAsset json){
            var rig=renderer.GetComponent<InvokerNightfallRig>();
            if(!rig)rig=renderer.gameObject.AddComponent<InvokerNightfallRig>();
            rig.skin=renderer;rig.modelSpace=space;rig.nightMesh=mesh;rig.calibration=json;
            if(!rig.selected){rig.defaultBones=renderer.bones;rig.defaultRootBone=renderer.rootBone;}
            return rig;
        }
        private void LateUpdate(){ApplyPose();}
        public void ApplyPose(){
            if(!skin||!nightMesh)return;
            // When a different mesh is worn, the default bones are put back once and posing stops.
            if(skin.sharedMesh!=nightMesh){if(selected){skin.bones=defaultBones;skin.rootBone=defaultRootBone;selected=false;}return;}
            // Set-up runs lazily the first time nightMesh is worn; its exceptions pass out of
            // ApplyPose.
            if(data==null)Initialize();
            if(!selected){skin.bones=skinBones;skin.rootBone=rigRoot;selected=true;}
            var inverseSpace=Quaternion.Inverse(modelSpace.rotation);
            for(var i=0;i<joints.Length;i++){
                var joint=data.joints[i];
                var driver=defaultBones[joint.binding];
                // Expresses the driver bone's rotation in model space with its calibrated rotation
                // removed, so a driver at its calibrated pose gives identity before
                // neutralRotation is applied.
                var target=inverseSpace*driver.rotation*Quaternion.Inverse(joint.driverRotation);
                // With armFraction 0.5, a follower sits halfway between its parent's and
                // armJoint's rotations. Both of those joints come earlier in the list, so they are
                // already posed this frame.
                rotations[i]=joint.followsArm?Quaternion.Slerp(rotations[joint.parent],rotations[joint.armJoint],joint.armFraction):target*joint.neutralRotation;
                // A root joint moves by the driver's offset from its calibrated position; a driver
                // exactly at driverPosition leaves the joint at sourcePosition. A child keeps its
                // calibrated offset from the parent, turned by the parent's rotation, so the rig
                // keeps its own bone lengths.
                positions[i]=joint.parent<0?
                    joint.sourcePosition+modelSpace.InverseTransformPoint(driver.position)-joint.driverPosition:
                    positions[joint.parent]+rotations[joint.parent]*(joint.sourcePosition-data.joints[joint.parent].sourcePosition);
                joints[i].localPosition=positions[i];joints[i].localRotation=rotations[i];
            }
        }
        public Transform FindJoint(string name){
            // Posing first makes the returned transform current, and null comes back whenever
            // nightMesh is not worn.
            ApplyPose();
            if(!selected)return null;
            for(var i=0;i<joints.Length;i++)if(data.joints[i].name==name)return joints[i];
            return null;
        }
        public bool TryGetHand(string name,out Vector3 position,out Vector3 direction){
            position=Vector3.zero;direction=Vector3.forward;
            var hand=FindJoint(name);if(!hand)return false;
            for(var i=0;i<joints.Length;i++)if(joints[i]==hand){
                // The direction is the calibrated parent-to-hand vector, turned by the hand's
                // current rotation and then into world space.
                var local=(data.joints[i].sourcePosition-data.joints[data.joints[i].parent].sourcePosition).normalized;
                position=hand.position;direction=modelSpace.rotation*(rotations[i]*local);return true;
            }
            return false;
        }
        private void Initialize(){
            // Checks that the calibration's binding count matches both the default bones and the
            // mesh's bind poses before any objects are built.
            data=InvokerRigJson.Read<Calibration>(calibration.text);
            if(data.bindingCount!=defaultBones.Length||data.bindingCount!=nightMesh.bindposes.Length)
                throw new InvalidOperationException("Nightfall rig binding count mismatch.");
            rigRoot=modelSpace.Find("NightfallProportionRig");
            if(!rigRoot){ rigRoot=new GameObject("NightfallProportionRig").transform;rigRoot.SetParent(modelSpace,false);}
            joints=new Transform[data.joints.Length];skinBones=new Transform[data.bindingCount];
            positions=new Vector3[joints.Length];rotations=new Quaternion[joints.Length];
            // Bindings with no calibrated joint stay on the rig root, so those vertices follow it.
            for(var i=0;i<skinBones.Length;i++)skinBones[i]=rigRoot;
            for(var i=0;i<joints.Length;i++){
                var j=data.joints[i];
                // Parents must come earlier in the list, so one forward pass can pose every joint.
                // A non-following joint must bind a bone of the same name, and a follower needs a
                // parent, an earlier armJoint and a fraction between 0 and 1.
                if(j.parent>=i||j.binding<0||j.binding>=defaultBones.Length||(!j.followsArm&&defaultBones[j.binding].name!=j.name)||
                    (j.followsArm&&(j.parent<0||j.armJoint<0||j.armJoint>=i||j.armFraction<0f||j.armFraction>1f)))
                    throw new InvalidOperationException("Nightfall rig joint mismatch: "+j.name);
                joints[i]=rigRoot.Find("Nightfall_"+j.name);
                if(!joints[i]){ joints[i]=new GameObject("Nightfall_"+j.name).transform;joints[i].SetParent(rigRoot,false);}
                skinBones[j.binding]=joints[i];
            }
        }
        /// <summary>
        /// Removes the proxy rig with this component, using immediate destruction outside play
        /// mode.
        /// </summary>
        private void OnDestroy(){ if(!rigRoot)return;if(Application.isPlaying)Destroy(rigRoot.gameObject);else DestroyImmediate(rigRoot.gameObject);}
    }
    internal static class InvokerRigJson {
        internal static T Read<T>(string json) {
            if(string.IsNullOrWhiteSpace(json))throw new InvalidOperationException("Missing Invoker rig JSON.");
            // Type names in the JSON are ignored, and numbers are read with the invariant culture.
            var serializer=new JsonSerializer{ TypeNameHandling=TypeNameHandling.None,Culture=CultureInfo.InvariantCulture };
            using(var text=new StringReader(json))
            using(var reader=new JsonTextReader(text))return serializer.Deserialize<T>(reader);
        }
    }
    public static class InvokerItemAnchor {
        public static float SizeRatio(Transform targetModel,Transform targetHead,Transform targetFoot,
            Transform sourceModel,Transform sourceHead,Transform sourceFoot)
        {
            if(!targetHead||!targetFoot||!sourceHead||!sourceFoot)throw new InvalidOperationException("Missing item fitting reference bones.");
            // Height is the head-to-foot distance in each model's local space. For example, target
            // 1.8 over source 1.2 gives 1.5, which is clamped to 1.3.
            var target=Vector3.Distance(targetModel.InverseTransformPoint(targetHead.position),targetModel.InverseTransformPoint(targetFoot.position));
            var source=Vector3.Distance(sourceModel.InverseTransformPoint(sourceHead.position),sourceModel.InverseTransformPoint(sourceFoot.position));
            if(source<0.1f||target<0.1f)throw new InvalidOperationException("Invalid item fitting reference height.");
            return Mathf.Clamp(target/source,0.7f,1.3f);
        }
        public static Transform Create(Transform targetModel,Transform parent,Transform sourceModel,Transform source,float size,string name)
        {
            var item=new GameObject(name).transform;
            item.SetParent(parent,false);item.localPosition=Vector3.zero;
            // Carries the source object's rotation relative to its model onto the target model.
            item.rotation=targetModel.rotation*Quaternion.Inverse(sourceModel.rotation)*source.rotation;
            // The item gets its scale relative to the source model, times the target model's scale
            // and the size ratio. Dividing by the parent's scale then gives that world scale; for
            // example, source 2 over model 1, target 0.5 and size 1 give 1, and a parent of 0.5
            // gives a local scale of 2.
            var objectScale=Vector3.Scale(Divide(source.lossyScale,sourceModel.lossyScale),targetModel.lossyScale)*size;
            item.localScale=Divide(objectScale,parent.lossyScale);
            return item;
        }
        private static Vector3 Divide(Vector3 a,Vector3 b)
        {
            // Any axis under 0.00001 is treated as zero and throws instead of dividing.
            if(Mathf.Abs(b.x)<0.00001f||Mathf.Abs(b.y)<0.00001f||Mathf.Abs(b.z)<0.00001f)throw new InvalidOperationException("Zero scale on item attachment hierarchy.");
            return new Vector3(a.x/b.x,a.y/b.y,a.z/b.z);
        }
    }
    internal static class InvokerVisibility {
        /// <summary>
        /// The Visible level is found by name once, when the class loads.
        /// </summary>
        internal static readonly RoR2.VisibilityLevel Visible=(RoR2.VisibilityLevel)Enum.Parse(typeof(RoR2.VisibilityLevel),"Visible");
        internal static bool IsVisible(RoR2.CharacterModel model){return model&&model.visibility==Visible;}
    }
    internal sealed class InvokerHoverAudio {
        internal const string WindCue="Play_item_lunar_use_utilityReplacement_start";
        private readonly GameObject owner;private GameObject emitter;private uint playing;private float envelope;private bool disposed;
        internal InvokerHoverAudio(GameObject owner){this.owner=owner;}
        /// <summary>
        /// p runs from 0 to 1 and back every 2.8 seconds. At age 0 the gain is 0.22 times volume,
        /// and at age 1.4 it is the full volume.
        /// </summary>
        internal static float PulseGain(float age,float volume){float p=.5f-.5f*Mathf.Cos(age*Mathf.PI*2f/2.8f);return Mathf.Clamp01(volume)*(.22f+.78f*p*p);}
        internal void Tick(float age,float deltaTime,bool audible,float visibility,float volume){
            if(disposed)return;
            // Any of these conditions stops the sound and resets the envelope, and so does the
            // listener check below.
            if(!audible||!owner||volume<=0f||!AkSoundEngine.IsInitialized()){Stop();return;}
            if(AkAudioListener.DefaultListeners.ListenerList.Count==0){Stop();return;}
            // The emitter child is created on first audible tick and reused until Dispose.
            if(!emitter){emitter=new GameObject("InvokerHoverWind");emitter.transform.SetParent(owner.transform,false);emitter.AddComponent<AkGameObj>();}
            // The envelope moves toward visibility and covers the full 0 to 1 range in 0.3
            // seconds.
            envelope=Mathf.MoveTowards(envelope,Mathf.Clamp01(visibility),Mathf.Max(0f,deltaTime)/.30f);
            float gain=PulseGain(age,volume)*envelope;
            foreach(var listener in AkAudioListener.DefaultListeners.ListenerList) if(listener)
                AkSoundEngine.SetGameObjectOutputBusVolume(emitter,listener.gameObject,gain);
            // A playing ID of 0 means nothing is playing, so the cue starts once gain is above the
            // threshold and is not restarted while it plays.
            if(playing==0&&gain>.0001f)playing=RoR2.Util.PlaySound(WindCue,emitter);
            if(envelope<=0)Stop();
        }
        /// <summary>
        /// The playing sound stops with a 120 ms transition, and the ID and envelope are reset so a
        /// later tick can start again.
        /// </summary>
        internal void Stop(){if(playing!=0&&AkSoundEngine.IsInitialized())AkSoundEngine.StopPlayingID(playing,120);playing=0;envelope=0;}
        /// <summary>
        /// After disposal, Tick returns at once, so the emitter is never recreated.
        /// </summary>
        internal void Dispose(){if(disposed)return;Stop();disposed=true;if(emitter)UnityEngine.Object.Destroy(emitter);}
    }
    [DisallowMultipleComponent] public sealed class InvokerSummonStageScaling : MonoBehaviour {
        public const float HealthPerStage=.10f,DamagePerStage=.05f;
        /// <summary>
        /// Gives 0 outside a run and is never negative.
        /// </summary>
        private static int ClearedStages{get{return Run.instance?Mathf.Max(0,Run.instance.stageClearCount):0;}}
        private CharacterBody body;private int lastStageCount=-1;
        /// <summary>
        /// Resetting lastStageCount makes the next refresh always mark stats dirty.
        /// </summary>
        private void OnEnable(){body=GetComponent<CharacterBody>();lastStageCount=-1;RefreshStage();}
        private void FixedUpdate(){RefreshStage();}
        private void RefreshStage(){
            int stages=ClearedStages;
            if(!body||stages==lastStageCount)return;
            lastStageCount=stages;body.statsDirty=true;
        }
        /// <summary>
        /// Marking stats dirty lets Apply, which skips disabled scalers, drop the bonus.
        /// </summary>
        private void OnDisable(){if(body)body.statsDirty=true;}
        /// <summary>
        /// With 3 cleared stages, the health multiplier gains 0.30 and the damage multiplier gains
        /// 0.15.
        /// </summary>
        public static void Apply(CharacterBody sender,R2API.RecalculateStatsAPI.StatHookEventArgs args){
            int stages=ClearedStages;
            if(!sender||stages==0)return;
            var scaler=sender.GetComponent<InvokerSummonStageScaling>();
            if(!scaler||!scaler.isActiveAndEnabled)return;
            args.healthMultAdd+=HealthPerStage*stages;args.damageMultAdd+=DamagePerStage*stages;
        }
    }
}
