/*
 * Forces a skinned body mesh to stay rendered and animated, and puts back the material set that
 * matches whichever of four meshes it currently shows. A hook on
 * CharacterModel.UpdateRendererMaterials runs after the game's own material writes. LateUpdate,
 * ordered late by DefaultExecutionOrder, repeats the work each frame while the model is visible
 * and has no particle override.
 */
using System;
using RoR2;
using UnityEngine;

namespace EvriNia.Survivors.Henry.Components
{
	// Keeps the skinned body mesh rendered with the materials of its palette.
	[DefaultExecutionOrder(10000)]
	public class InvokerVisibleMeshKeeper : MonoBehaviour
	{
		public Material[] materials;
		public Mesh alternateMesh;
		public Material[] alternateMaterials;
		public Mesh soulboundMesh;
		public Material[] soulboundMaterials;
		public Mesh oracleMesh;
		public Material[] oracleMaterials;

		public int PaletteIndex
		{
			get
			{
				// Falls back to a lookup when Awake has not run yet. Meshes are checked in the
				// order oracle, soulbound, alternate, so 0 means the base mesh or any unmatched
				// one.
				SkinnedMeshRenderer renderer = skinned ? skinned : GetComponent<SkinnedMeshRenderer>();
				if (renderer && oracleMesh && renderer.sharedMesh == oracleMesh) return 3;
				if (renderer && soulboundMesh && renderer.sharedMesh == soulboundMesh) return 2;
				return renderer && alternateMesh && renderer.sharedMesh == alternateMesh ? 1 : 0;
			}
		}

		private SkinnedMeshRenderer skinned;
		private CharacterModel characterModel;
		private static bool hooksInstalled;

		// CharacterModel replaces the full mesh-material-array with one material.
		// The hook restores the submesh materials after those writes.
		public static void InstallHooks()
		{
			// The static flag makes repeated calls subscribe the handler only once.
			if (hooksInstalled) return;
			hooksInstalled = true;
			On.RoR2.CharacterModel.UpdateRendererMaterials += PreserveSubmeshMaterials;
		}

		private static void PreserveSubmeshMaterials(
			On.RoR2.CharacterModel.orig_UpdateRendererMaterials orig,
			CharacterModel model,
			Renderer renderer,
			Material defaultMaterial,
			bool ignoreOverlays)
		{
			orig(model, renderer, defaultMaterial, ignoreOverlays);

			InvokerVisibleMeshKeeper keeper = renderer
				? renderer.GetComponent<InvokerVisibleMeshKeeper>()
				: null;
			if (!keeper) return;

			// After the original writes, a visible model without a particle override gets its
			// palette materials back, and an Invisible one gets no materials at all; other states
			// keep what the original set.
			if (InvokerVisibility.IsVisible(model) && !model.particleMaterialOverride)
			{
				keeper.ApplyMaterials();
				return;
			}

			if (model.visibility == VisibilityLevel.Invisible)
			{
				renderer.sharedMaterials = Array.Empty<Material>();
			}
		}

		private void Awake()
		{
			skinned = GetComponent<SkinnedMeshRenderer>();
			characterModel = GetComponentInParent<CharacterModel>();
		}

		private void LateUpdate()
		{
			if (characterModel && (!InvokerVisibility.IsVisible(characterModel)
				|| characterModel.particleMaterialOverride)) return;
			Apply();
		}

		public void Apply()
		{
			if (!skinned) skinned = GetComponent<SkinnedMeshRenderer>();

			Animator animator = GetComponentInParent<Animator>();
			// AlwaysAnimate and updateWhenOffscreen keep the pose and bounds updating even when
			// the renderer is judged offscreen.
			if (animator) animator.cullingMode = AnimatorCullingMode.AlwaysAnimate;
			if (!skinned) return;

			skinned.enabled = true;
			skinned.updateWhenOffscreen = true;
			skinned.forceRenderingOff = false;
			ApplyMaterials();
		}

		public void ApplyMaterials()
		{
			if (!skinned) skinned = GetComponent<SkinnedMeshRenderer>();
			if (!skinned) return;
			Material[] desired = PaletteIndex == 3 ? oracleMaterials
				: PaletteIndex == 2 ? soulboundMaterials
				: PaletteIndex == 1 ? alternateMaterials : materials;
			// A null or empty array for the chosen palette leaves the current materials untouched
			// and skips the inserts.
			if (desired == null || desired.Length == 0) return;
			skinned.sharedMaterials = desired;
			InvokerCrystalInserts.Ensure(skinned, PaletteIndex);
		}
	}
}
