/*
 * Each LateUpdate at order 9998, sets this object's local position to oracleOffset while the rig
 * is Selected, and to zero otherwise.
 */
using UnityEngine;

namespace EvriNia.Survivors.Henry.Components
{
    [DefaultExecutionOrder(9998)]
    public sealed class InvokerItemSkinFit : MonoBehaviour
    {
        public InvokerOracleRig rig;
        public Vector3 oracleOffset;

        private void LateUpdate()
        {
            Apply();
        }

        public void Apply()
        {
            transform.localPosition = rig && rig.Selected ? oracleOffset : Vector3.zero;
        }
    }
}
