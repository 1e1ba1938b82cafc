using UnityEngine;
using RoR2;

namespace EvriNia.Survivors.Henry.SkillStates.R6
{
    // 그래플 연타.
    // 갈고리가 적에 박히면 윈도우 동안 스톡 하나를 돌려주고, 윈도우 안에 다시 누르면 쿨다운 없이 또 발사.
    // 쓰지 않고 윈도우가 끝나면 돌려준 스톡을 회수한다. 최대 연타 횟수까지.
    public class R6GrappleChain : MonoBehaviour
    {
        private GenericSkill slot;
        private bool granted;
        private bool stockAdded;
        private float windowEnd;
        private int chainCount;

        public static R6GrappleChain Get(GameObject go)
        {
            R6GrappleChain c = go.GetComponent<R6GrappleChain>();
            if (!c) c = go.AddComponent<R6GrappleChain>();
            return c;
        }

        // 새로 발사할 수 있는 동안은 true
        public bool WindowActive
        {
            // The window is open only while a granted stock is still unused and the time is within
            // windowEnd.
            get { return granted && Time.time <= windowEnd; }
        }

        // 적중 — 연타 윈도우를 열고 스톡 지급
        public void Grant(GenericSkill s)
        {
            if (!s) return;
            // Once maxChain hits have been granted, the next hit grants nothing and the chain
            // starts over.
            if (chainCount >= R6Grapple.maxChain)
            {
                ResetChain();
                return;
            }
            slot = s;
            // The stock is not raised when the slot is already full, and the take-back in Update
            // removes one only when it was raised here.
            stockAdded = slot.stock < slot.maxStock;
            if (stockAdded) slot.stock += 1;
            chainCount++;
            granted = true;
            windowEnd = Time.time + R6Grapple.chainWindow;
        }

        // 스킬이 실행됨 — 지급분 사용으로 표시
        public void NoteUse()
        {
            granted = false;
        }

        public void ResetChain()
        {
            chainCount = 0;
            granted = false;
        }

        private void Update()
        {
            if (!granted || Time.time <= windowEnd) return;
            // 쓰지 않고 지나감 — 지급한 스톡을 되돌리고 연타 끊김
            if (stockAdded && slot && slot.stock > 0) slot.stock -= 1;
            ResetChain();
        }
    }
}
