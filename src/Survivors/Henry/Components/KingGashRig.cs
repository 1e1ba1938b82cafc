/*
 * Poses a model made of four hinged petals, a lifting cap and a turning core from numbers alone.
 * Setup finds the parts by name in the hierarchy, then measures the rig's up axis, each petal's
 * hinge axis and its opening direction from rendered bounds, and records the closed poses.
 * SetOpen, SetCore and SetGlow each set their parts relative to that stored closed state, so they
 * can be called every frame in any order. Up and CoreWorld give callers the measured axis and the
 * point the lasers come from.
 */
using System.Collections.Generic;
using UnityEngine;

namespace EvriNia.Survivors.Henry.Components
{
    // The assembled rig, found at runtime by partname so the same script works on
    // any instance of the model: four petals swinging open on their hinges, a cap
    // lifting and the core turning under them.
    // The lasers fire from coreHeight up the rig's own axis (origin at the base plate).
    public class KingGashRig : MonoBehaviour
    {
        /// <summary>
        /// These stay null when a part is missing, and every setter checks before using them.
        /// </summary>
        Transform cap, core;
        readonly Transform[] arms = new Transform[4];
        readonly Quaternion[] armClosed = new Quaternion[4];
        readonly Vector3[] armAxis = new Vector3[4];
        readonly float[] armSign = new float[4];   // which way round opens away from the core
        public float openAngle = 78f, capLift = 0.022f, coreHeight = 0.165f;
        Vector3 capClosed, capUp, coreUp;
        Quaternion coreClosed;
        Vector3 upLocal;
        public static readonly Color Red = new Color(1f, 0.09f, 0.04f);
        /// <summary>
        /// The shader property ids are looked up once for all instances.
        /// </summary>
        static readonly int emColor = Shader.PropertyToID("_EmColor");
        static readonly int emissionColor = Shader.PropertyToID("_EmissionColor");
        Renderer[] glow;
        MaterialPropertyBlock mpb;
        bool ready;

        void Awake() { Setup(); }

        // Safe to call before Awake, and only runs once; everything here is
        // located rather than assumed, so a change of scale needs nothing below.
        public void Setup()
        {
            // Makes repeated calls from Awake and the device do nothing after the first.
            if (ready) return;
            cap = Find(transform, "Cap_M");
            core = Find(transform, "Core_B");
            for (int i = 0; i < 4; i++) arms[i] = Find(transform, "Arm" + i);

            // Everything hinges on two vectors measured from the rendered parts:
            // which way is up, and for each petal which way its tip has to swing
            // to clear the core.
            var shell = Find(transform, "Shell_B");
            // Up is measured from the shell's bounds center to the cap's. If parts are missing,
            // the fallbacks are the transform position and transform.up.
            var b = shell ? shell.GetComponent<Renderer>().bounds.center : transform.position;
            var capR = cap ? cap.GetComponent<Renderer>().bounds.center : transform.position + transform.up;
            upLocal = transform.InverseTransformDirection(((Vector3)(capR - b)).normalized);
            // Stored in the parent's space so the cap and core can be moved through their local
            // position and rotation.
            if (cap) { capClosed = cap.localPosition; capUp = cap.parent.InverseTransformDirection(((Vector3)transform.TransformDirection(upLocal)).normalized); }
            if (core) { coreClosed = core.localRotation; coreUp = core.parent.InverseTransformDirection(((Vector3)transform.TransformDirection(upLocal)).normalized); }
            Vector3 dir = transform.TransformDirection(upLocal);
            for (int i = 0; i < 4; i++)
            {
                var a = arms[i];
                if (!a) continue;
                armClosed[i] = a.localRotation;

                // Rotating about up x radial keeps each petal on its hinge at every
                // angle. The tip - the far end of the plate - says which way round
                // it swings for this petal.
                var jointW = a.position;
                // The point on the up axis nearest the hinge. radial runs out from it to the
                // hinge.
                var axisPoint = b + Vector3.Project(jointW - b, dir);
                var radial = ((Vector3)(jointW - axisPoint)).normalized;
                // Up crossed with radial gives a horizontal axis tangent to the rig, converted to
                // parent space for local rotation.
                armAxis[i] = a.parent.InverseTransformDirection(((Vector3)Vector3.Cross(radial, dir))).normalized;
                Renderer tip = null;
                foreach (var r in a.GetComponentsInChildren<Renderer>())
                    if (r.name.StartsWith("ArmTip")) tip = r;
                float best = float.MinValue;
                foreach (float sign in new float[] { 1f, -1f })
                {
                    // Trial swing of 60 degrees each way. The sign that moves the tip farthest out
                    // along radial is kept.
                    a.localRotation = Quaternion.AngleAxis(sign * 60f, armAxis[i]) * armClosed[i];
                    var pt = tip ? tip.bounds.center : a.position - a.up * 0.05f;
                    float proj = Vector3.Dot(pt - axisPoint, radial);
                    if (proj > best) { best = proj; armSign[i] = sign; }
                }
                // Restores the closed pose after the trial swings.
                a.localRotation = armClosed[i];
            }

            // Everything tagged _G shines, with intensity driven by SetGlow.
            var gs = new List<Renderer>();
            // Inactive children are included, so parts hidden now still glow once they are shown.
            foreach (var r in GetComponentsInChildren<Renderer>(true)) if (r.name.EndsWith("_G")) gs.Add(r);
            glow = gs.ToArray();
            mpb = new MaterialPropertyBlock();
            ready = true;
        }

        /// <summary>Straight up along the rig, in world space.</summary>
        public Vector3 Up { get { return transform.TransformDirection(upLocal); } }
        /// <summary>Where the eight lasers fire from: the top of the core.</summary>
        public Vector3 CoreWorld { get { return transform.position + Up * coreHeight * transform.lossyScale.x; } }

        public void SetOpen(float t)
        {
            float k = Mathf.Clamp01(t);
            // a small overshoot mid-swing, so the snap lands rather than clicks
            float over = k < 1f ? Mathf.Sin(k * Mathf.PI) * 0.12f : 0f;
            float a = k + over;
            for (int i = 0; i < 4; i++)
                if (arms[i]) arms[i].localRotation = Quaternion.AngleAxis(armSign[i] * openAngle * a, armAxis[i]) * armClosed[i];
            // The cap slides linearly along up by 0.022 at full open, with no overshoot.
            if (cap) cap.localPosition = capClosed + capUp * capLift * k;
        }

        public void SetCore(float degrees)
        {
            // Always set from the closed rotation, so large or growing angles need no wrapping.
            if (core) core.localRotation = Quaternion.AngleAxis(degrees, coreUp) * coreClosed;
        }

        public void SetGlow(float k)
        {
            if (glow == null) return;
            // Brightness is 2.5 × k, and negative k is clamped to black.
            var c = Red * (2.5f * Mathf.Max(0f, k));
            foreach (var r in glow)
            {
                if (!r) continue;
                // Reads the existing block first, so other per-renderer properties survive.
                r.GetPropertyBlock(mpb);
                mpb.SetColor(emColor, c);
                // Both ids are set, so a material exposing either one gets the color.
                mpb.SetColor(emissionColor, c);
                r.SetPropertyBlock(mpb);
            }
        }

        static Transform Find(Transform t, string n)
        {
            // Depth-first search that checks t itself first. The first match wins, and it returns
            // null if none is found.
            if (t.name == n) return t;
            for (int i = 0; i < t.childCount; i++)
            {
                var r = Find(t.GetChild(i), n);
                if (r) return r;
            }
            return null;
        }
    }
}
