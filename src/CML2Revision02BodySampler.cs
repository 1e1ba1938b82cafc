/*
 * Returns one bone's rotation at a looping phase by slerping between the two recorded frames that
 * bracket it.
 */
using System;
using RoR2;
using UnityEngine;

namespace EvriNia
{
    public static class CML2Revision02BodySampler
    {
        public static Quaternion SampleRotation(ClipData clip,int boneIndex,float phase01)
        {
            if(clip==null||clip.frames==null||clip.frames.Length<2)throw new ArgumentException("Revision02 requires a sampled body cycle");
            // With five frames, phase 1.3 wraps to 0.3, so p=1.2, a=1, b=2 and the blend is 0.2.
            float p=Mathf.Repeat(phase01,1f)*(clip.frames.Length-1);
            int a=Mathf.FloorToInt(p),b=Mathf.Min(a+1,clip.frames.Length-1);
            return Quaternion.Slerp(SasukeVisual.Rot(clip.frames[a].bones[boneIndex].q),SasukeVisual.Rot(clip.frames[b].bones[boneIndex].q),p-a);
        }
    }
}
