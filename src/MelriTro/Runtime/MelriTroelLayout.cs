/*
 * Reparents every skinned mesh renderer under the model, including inactive ones, directly onto
 * the model root while keeping its world pose.
 */
using UnityEngine;

namespace MelriTro.Runtime
{
    public static class MelriTroelLayout
    {
        public static void PrepareRenderers(GameObject model)
        {
            foreach (SkinnedMeshRenderer renderer in model.GetComponentsInChildren<SkinnedMeshRenderer>(true))
                renderer.transform.SetParent(model.transform, worldPositionStays: true);
        }
    }
}
