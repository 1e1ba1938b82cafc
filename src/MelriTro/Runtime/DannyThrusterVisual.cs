/*
 * Builds a flame mesh under each child transform named as a left or right jetpack nozzle, then
 * animates it each frame. Initialize must run first: it clones the template material, builds one
 * shared mesh of two crossed quads, and parents a hidden core to a new flame object under every
 * nozzle. LateUpdate eases an internal intensity toward the public Intensity while Powered, aims
 * each flame, shows or hides its core, and rescales the core so its world size ignores the
 * nozzle's scale. OnDestroy frees the cloned material and mesh.
 */
using System;
using System.Linq;
using UnityEngine;

namespace MelriTro.Runtime;

[DefaultExecutionOrder(200)]
public sealed class DannyThrusterVisual : MonoBehaviour
{
    private Transform[] jets = Array.Empty<Transform>();
    private Material jetMaterial;
    private Mesh jetMesh;
    /// <summary>
    /// Smoothed value that is actually drawn; the public Intensity is only its target.
    /// </summary>
    private float intensity;
    public float Intensity = 1f;
    public bool Powered, Diving;
    public Vector3 DiveDirection = Vector3.down;

    public int NozzleCount => jets.Length;
    public int Initialize(Material template)
    {
        var importedNozzles = GetComponentsInChildren<Transform>()
            .Where(t => t.name == "jetpack_nozzles_L" || t.name == "jetpack_nozzles_R")
            .ToArray();
        // The template is checked only after the child search, but before anything is created, so
        // a throw leaves jets empty and NozzleCount at zero.
        if (!template)
        {
            throw new InvalidOperationException("Dedicated DannyJetFlame material is missing");
        }
        jetMaterial = new Material(template);
        var created = new Transform[importedNozzles.Length];
        jetMesh = new Mesh();
        jetMesh.name = "Danny crossed thruster ribbons";
        // Two quads, one in the XZ plane and one in YZ, each 1 wide at z=0 and tapering to 0.4
        // wide at z=1, forming a cross seen along +Z.
        jetMesh.vertices = new Vector3[] {
            new Vector3(-0.5f, 0f, 0f), new Vector3(0.5f, 0f, 0f), new Vector3(-0.2f, 0f, 1f), new Vector3(0.2f, 0f, 1f),
            new Vector3(0f, -0.5f, 0f), new Vector3(0f, 0.5f, 0f), new Vector3(0f, -0.2f, 1f), new Vector3(0f, 0.2f, 1f),
        };
        jetMesh.uv = new Vector2[] { new Vector2(0f, 0f), new Vector2(1f, 0f), new Vector2(0f, 1f), new Vector2(1f, 1f), new Vector2(0f, 0f), new Vector2(1f, 0f), new Vector2(0f, 1f), new Vector2(1f, 1f) };
        var coreColor = new Color(1f, 0.8f, 0.3f, 0.95f);
        var edgeColor = new Color(1f, 0.3f, 0.03f, 0f);
        // Base vertices get an opaque warm core colour and tip vertices a fully transparent edge
        // colour, so the flame fades along its length.
        jetMesh.colors = new Color[] { coreColor, coreColor, edgeColor, edgeColor, coreColor, coreColor, edgeColor, edgeColor };
        jetMesh.triangles = new[] { 0, 2, 1, 1, 2, 3, 4, 6, 5, 5, 6, 7 };
        jetMesh.RecalculateBounds();

        for (var i = 0; i < importedNozzles.Length; i++)
        {
            var flame = new GameObject("DannyJetFlame");
            flame.transform.SetParent(importedNozzles[i], false);
            flame.transform.localScale = Vector3.one;
            created[i] = flame.transform;

            var core = new GameObject("ThrusterCore");
            core.transform.SetParent(flame.transform, false);
            core.AddComponent<MeshFilter>().sharedMesh = jetMesh;
            core.AddComponent<MeshRenderer>().sharedMaterial = jetMaterial;
            // Cores start hidden; LateUpdate shows them once intensity passes .05.
            core.SetActive(false);
        }
        jets = created;
        return created.Length;
    }

    private void LateUpdate()
    {
        // Frame-rate independent smoothing: at 60 fps the blend factor is 1 − e^(−0.3) ≈ 0.26 per
        // frame. The powered target is clamped to .5–3.
        intensity = Mathf.Lerp(intensity, Powered ? Mathf.Clamp(Intensity, .5f, 3f) : 0f, 1f - Mathf.Exp(-18f * Time.deltaTime));
        foreach (var nozzle in jets)
        {
            if (!nozzle)
            {
                continue;
            }

            // Local +Z is the jet's energy column; point it opposite the actual
            // flight vector while preserving the imported nozzle's transform.
            var visible = intensity > .05f;
            // Sets world rotation on the flame object; without a usable dive direction the flame
            // points straight down.
            nozzle.rotation = Quaternion.LookRotation(Diving && DiveDirection.sqrMagnitude > .01f ? -DiveDirection : Vector3.down);
            var core = nozzle.transform.Find("ThrusterCore");
            if (core)
            {
                core.gameObject.SetActive(visible);
                var lossy = nozzle.transform.lossyScale;
                // Dividing by lossy scale cancels parent scaling, e.g. intensity 1 with lossy x of
                // 2 gives local width .12 and world width .24; the .0001 floor avoids division by
                // zero.
                var width = .24f * Mathf.Sqrt(intensity) / Mathf.Max(.0001f, Mathf.Abs(lossy.x));
                var height = .24f * Mathf.Sqrt(intensity) / Mathf.Max(.0001f, Mathf.Abs(lossy.y));
                // Length flickers ±10% around .9·intensity, faster as intensity grows (40 +
                // 15·intensity radians per second).
                var length = (.9f + Mathf.Sin(Time.time * (40f + intensity * 15f)) * .09f) * intensity / Mathf.Max(.0001f, Mathf.Abs(lossy.z));
                core.localScale = new Vector3(width, height, length);
            }
        }
    }

    private void OnDestroy()
    {
        if (jetMaterial) Destroy(jetMaterial);
        if (jetMesh) Destroy(jetMesh);
    }
}
