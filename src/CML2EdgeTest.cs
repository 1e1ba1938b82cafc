/*
 * Drives an in-game test that reports each check as a PASS or FAIL log line and then quits the
 * application. Two helper components go with it: one draws the ability's remaining time over its
 * buff icon, and one logs line-of-sight samples between the player and the boss. The coroutine
 * runs its steps in a fixed order: opening cancel, two boss contacts, recharge and stock rules,
 * and peer respawn. Each step relies on the positions, stock and controller state that the step
 * before it left behind. The damage hooks and the coroutine share the static watched/hits/total
 * fields.
 */
using System;
using System.Collections;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using System.Runtime.CompilerServices;
using EntityStates.VagrantMonster;
using RoR2;
using RoR2.UI;
using TMPro;
using UnityEngine;
using UnityEngine.Networking;

namespace EvriNia
{
    // Reads the controller's remaining time every frame and shows it over the buff icon.
    public sealed class CML2Countdown : MonoBehaviour
    {
        BuffIcon icon; TextMeshProUGUI label;
        /// <summary>
        /// Builds a child label stretched over the whole icon, with all four anchors and offsets
        /// pinned to the edges. It borrows the stack-count font when there is one, and it has
        /// raycasts off so it never blocks clicks on the icon.
        /// </summary>
        void Awake()
        {
            icon=GetComponent<BuffIcon>();
            GameObject line=new GameObject("CML2 remaining",typeof(RectTransform));
            line.transform.SetParent(transform,false);
            label=line.AddComponent<TextMeshProUGUI>();
            if(icon.stackCount)label.font=icon.stackCount.font;
            label.fontSize=15f;label.alignment=TextAlignmentOptions.BottomRight;label.raycastTarget=false;
            RectTransform r=line.GetComponent<RectTransform>();
            r.anchorMin=Vector2.zero;r.anchorMax=Vector2.one;r.offsetMin=Vector2.zero;r.offsetMax=Vector2.zero;
        }
        void LateUpdate()
        {
            // The display and controller are looked up again every frame because the icon can be
            // shown for a different body at any time.
            BuffDisplay display=GetComponentInParent<BuffDisplay>();
            CML2Controller c=display&&display.source?display.source.GetComponent<CML2Controller>():null;
            // The label shows only on this ability's buff and only while time remains. A missing
            // display, source or controller hides it.
            label.enabled=icon.buffDef==CML2Setup.buff&&c&&c.Remaining>0f;
            // Rounds up, so 2.3 s shows "3" and 0.4 s shows "1"; the label never shows "0" while
            // it is visible.
            if(label.enabled)label.text=Mathf.CeilToInt(c.Remaining).ToString();
        }
    }
    public class CML2BossAudit : MonoBehaviour
    {
        public CharacterBody player,target;
        float next;
        void FixedUpdate()
        {
            if(Time.time<next||!player||!target)return;
            next=Time.time+0.25f; // sampled <=4 Hz: without this a long test floods the log
            Vector3 from=player.corePosition;
            HurtBox hurt=target.mainHurtBox;
            RaycastHit hit;
            // Casts against world geometry only, ignoring triggers, from the player's core to the
            // boss hurtbox, and logs what stands in the way.
            bool blocked=Physics.Linecast(from,hurt.transform.position,out hit,LayerIndex.world.mask,QueryTriggerInteraction.Ignore);
            Log.Info("CML2_BOSS_AUDIT p="+from+" closest="+hurt.GetComponent<Collider>().ClosestPoint(from)+
                " sweep="+((bool)ChidoriCarry.Sweep(player,from,from,1.8f))+" world="+(blocked?hit.collider.name:"clear"));
        }
    }
    public static class CML2EdgeTest
    {
        /// <summary>
        /// Written by the damage hooks and reset by the boss loop; watched decides which health
        /// component the hooks count.
        /// </summary>
        static HealthComponent watched; static int hits; static float total;

        static void Check(string n,bool ok,string d="")
        {
            Log.Info("CML2_CHECK "+n+" "+(ok?"PASS":"FAIL")+" "+d);
        }

        public static IEnumerator Run(CharacterBody b,EntityStateMachine weapon)
        {
            // These hooks are added each time Run is called. Suicide logs a stack trace for the
            // watched body, and TakeDamage compares health before and after the original call, so
            // armor and other reductions show in the measured loss.
            On.RoR2.HealthComponent.Suicide+=(orig,h,a,i,d)=>{if(h==watched)Log.Info("CML2_BOSS_SUICIDE "+System.Environment.StackTrace);orig(h,a,i,d);};
            On.RoR2.HealthComponent.TakeDamage+=(orig,h,d)=>{
                float before=h.health;orig(h,d);
                if(h==watched)
                {
                    Log.Info("CML2_BOSS_DAMAGE raw="+d.damage+" loss="+(before-h.health)+" type="+d.damageType+" attacker="+(d.attacker?d.attacker.name:"none"));
                    // Only hits from the tested player add to the count that the boss check reads.
                    if(d.attacker==b.gameObject){hits++;total+=before-h.health;}
                }
            };
            Directory.CreateDirectory(Path.Combine(SasukeVisual.Assets,"CML2Evidence"));
            // Stops the stage directors so that no other monsters join the arena.
            foreach(CombatDirector director in UnityEngine.Object.FindObjectsOfType<CombatDirector>())director.enabled=false;
            // Zero crit keeps damage fixed, so the exact-loss boss check can pass.
            b.baseCrit=0f;b.RecalculateStats();
            CML2Controller controller=b.GetComponent<CML2Controller>();
            SkillLocator locator=b.skillLocator;
            Vector3 origin=b.footPosition+Vector3.up*20f;
            GameObject floor=GameObject.CreatePrimitive(PrimitiveType.Cube);
            floor.layer=LayerIndex.world.intVal;
            // The floor cube is 1 unit tall and centred 0.55 below origin, so its top sits 0.05
            // below origin; it is 80 by 80 wide.
            floor.transform.position=origin-Vector3.up*0.55f;floor.transform.localScale=new Vector3(80f,1f,80f);
            b.characterMotor.Motor.SetPosition(origin,true);
            yield return new WaitForSeconds(.4f);
            // The position is read again after the 0.4 s settle, because later placements are
            // measured from where the body actually landed.
            origin=b.footPosition;
            CML2InputProbe input=b.gameObject.AddComponent<CML2InputProbe>();input.body=b;
            locator.special.SetBaseSkill(CML2Setup.special);locator.special.stock=1;
            // A cast is queued first so the special's activation can be checked for cancelling it.
            weapon.SetNextState(new Fireball());
            yield return new WaitForSeconds(.2f);
            locator.special.ExecuteIfReady();yield return new WaitForSeconds(1.4f);
            // Passes only if the weapon machine is back in Idle and no projectile owned by the
            // player is left in the scene.
            Check("OpeningCancelsPendingCast",weapon.state is EntityStates.Idle&&UnityEngine.Object.FindObjectsOfType<RoR2.Projectile.ProjectileController>().All(p=>p.owner!=b.gameObject),"state="+weapon.state.GetType().Name);
            foreach(MapZone zone in UnityEngine.Object.FindObjectsOfType<MapZone>())
            {
                Collider zoneCollider=zone.GetComponent<Collider>();
                if(zoneCollider)zoneCollider.enabled=false;
            }
            Log.Info("CML2_BOSS_FIXTURE stage kill-zone colliders disabled for controlled aerial contact arena only");
            // Spawns the boss 14 up and 8 forward on the monster team, ignoring the team member
            // limit.
            CharacterMaster master=new MasterSummon{masterPrefab=LegacyResourcesAPI.Load<GameObject>("Prefabs/CharacterMasters/VagrantMaster"),position=origin+Vector3.up*14f+Vector3.forward*8f,rotation=Quaternion.identity,teamIndexOverride=TeamIndex.Monster,ignoreTeamMemberLimit=true}.Perform();
            yield return new WaitForSeconds(12);
            foreach(RoR2.CharacterAI.BaseAI ai in master.GetComponents<RoR2.CharacterAI.BaseAI>())ai.enabled=false;
            CharacterBody boss=master.GetBody();watched=boss.healthComponent;
            Log.Info("CML2_BOSS_READY pos="+boss.corePosition+" master="+master.name+" state="+String.Join(",",boss.GetComponents<EntityStateMachine>().Select(x=>x.state.GetType().Name)));
            // Large health, with no regen and no armor, keeps the boss alive through both passes
            // and leaves the measured loss unreduced.
            boss.baseMaxHealth=100000;boss.baseRegen=0;boss.baseArmor=0;boss.RecalculateStats();boss.healthComponent.health=100000;
            RigidbodyMotor physics=boss.GetComponent<RigidbodyMotor>();if(physics)physics.enabled=false;
            Rigidbody body=boss.GetComponent<Rigidbody>();
            // The motor is disabled and the rigidbody made kinematic so the boss stays pinned 24
            // up and 8 forward. SyncTransforms makes physics queries see the moved transforms at
            // once.
            if(body){body.velocity=Vector3.zero;body.isKinematic=true;body.position=origin+Vector3.up*24+Vector3.forward*8;}
            boss.transform.position=origin+Vector3.up*24+Vector3.forward*8;
            UnityEngine.Physics.SyncTransforms();yield return new WaitForSeconds(.2f);
            // Two passes: the player starts 12 units above (1) or below (-1) the hurtbox and 8
            // back from it.
            foreach(int height in new[]{1,-1})
            {
            // A dead or destroyed boss ends the loop with a failed check instead of a null access.
            if(!boss||!boss.healthComponent.alive)
            {
                Check("BossFixtureSurvived",false,"body="+(bool)boss+" master="+(bool)master);
                break;
            }
            // The counters are reset each pass because the hook keeps adding to them.
            hits=0;total=0f;
            Vector3 hurtboxBefore=boss.mainHurtBox.transform.position;
            b.characterMotor.Motor.SetPosition(hurtboxBefore+Vector3.up*height*12-Vector3.forward*8,true);
            b.characterMotor.Motor.ForceUnground(.1f);b.characterMotor.velocity=Vector3.zero;
            yield return new WaitForSeconds(.1f);
            input.aim=(hurtboxBefore-b.corePosition).normalized;
            input.move=Vector3.ProjectOnPlane(input.aim,Vector3.up).normalized;
            // When aim is nearly vertical, its flat projection has almost no length, so forward is
            // used as the move direction.
            if(input.move.sqrMagnitude<.1f)input.move=Vector3.forward;
            var audit=b.gameObject.AddComponent<CML2BossAudit>();audit.player=b;audit.target=boss;
            Log.Info("CML2_BOSS_CONTACT_START boss="+boss.corePosition+" hb="+hurtboxBefore+" player="+b.corePosition+" aim="+input.aim+
                " boxes="+String.Join(";",boss.hurtBoxGroup.hurtBoxes.Select(h=>h.name+":"+h.GetComponent<Collider>().enabled+":"+h.gameObject.activeInHierarchy+":"+h.transform.position)));
            weapon.SetNextState(new ChidoriCarry{charge=1f});
            yield return SasukeStormTest.Record("Boss-Chidori-"+(height>0?"Above":"Below"),1.8f,b,"wide");
            UnityEngine.Object.Destroy(audit);input.move=Vector3.zero;
            Log.Info("CML2_BOSS_CONTACT_END boss="+boss.corePosition+" hb="+boss.mainHurtBox.transform.position+
                " player="+b.corePosition+" velocity="+b.characterMotor.velocity+" duration="+EntityStates.VagrantMonster.SpawnState.duration);
            // Expects exactly one hit and a total loss within 1 of 1080.
            Check("BossChidori_"+height,hits==1&&Mathf.Abs(total-1080)<1,
                "hits="+hits+" loss="+total+" state="+weapon.state.GetType().Name+" armor="+boss.armor);
            weapon.SetNextStateToMain();
            }
            if(master)UnityEngine.Object.Destroy(master.gameObject);input.aim=Vector3.forward;
            // The player returns to origin and the controller is reverted so the recharge tests
            // start from an idle ability.
            b.characterMotor.Motor.SetPosition(origin,true);controller.Revert("recharge-test",true);
            // The marker file has to exist, since ReadAllText throws otherwise. When it contains
            // "LAST", the recharge and stock block is skipped.
            if(!File.ReadAllText(Path.Combine(SasukeVisual.Assets,"RUN_POLISH_TEST")).Contains("LAST"))
            {
            // Stock and stopwatch start at zero so the measured time covers one full recharge. The
            // 82 s cap stops the wait if stock never returns.
            locator.special.stock=0;locator.special.rechargeStopwatch=0;float t=CML2Controller.Now;Time.timeScale=4;
            while(locator.special.stock==0&&CML2Controller.Now-t<82f)yield return null;
            float elapsed=CML2Controller.Now-t;Time.timeScale=1;
            // Passes only if stock came back and the elapsed time is within 0.2 of 80.
            Check("BaseRecharge80",locator.special.stock==1&&Mathf.Abs(elapsed-80)<.2f,"elapsed="+elapsed);
            b.inventory.GiveItem(DLC1Content.Items.EquipmentMagazineVoid);yield return new WaitForSeconds(.2f);
            locator.special.stock=2;locator.special.ExecuteIfReady();yield return new WaitForSeconds(1.3f);
            int stockAfterActivation=locator.special.stock;
            // After one activation one stock remains, and a second activation while active must
            // fail and leave that stock untouched.
            Check("SecondStockBlockedDuringActive",stockAfterActivation==1&&!locator.special.ExecuteIfReady()&&locator.special.stock==1,"");
            locator.special.Reset();
            // Even after a framework reset refills stock to maximum, activation must still be
            // refused while the ability is active.
            Check("FrameworkResetBlockedDuringActive",!locator.special.ExecuteIfReady()&&locator.special.stock==locator.special.maxStock,"");
            controller.Revert("stock-reset-test",true);
            locator.special.stock=2;
            // Each pass activates, waits, then reverts, spending the two stocks one after the
            // other.
            for(int i=0;i<2;i++)
            {
                locator.special.ExecuteIfReady();yield return new WaitForSeconds(1.3f);
                controller.Revert("sequential-stock-test",true);yield return new WaitForSeconds(.1f);
            }
            Check("BothStocksSpent",locator.special.stock==0,"");
            // Both recharge waits are measured from the same t. With an interval of 80, the first
            // stock is expected by 81 and the second by 161.
            locator.special.rechargeStopwatch=0;t=CML2Controller.Now;float interval=locator.special.finalRechargeInterval;Time.timeScale=4;
            while(locator.special.stock<1&&CML2Controller.Now-t<interval+1f)yield return null;
            Check("SequentialFirst",locator.special.stock==1,"elapsed="+(CML2Controller.Now-t)+" interval="+interval);
            while(locator.special.stock<2&&CML2Controller.Now-t<2*interval+1f)yield return null;
            Time.timeScale=1;
            Check("SequentialSecond",locator.special.stock==2,"elapsed="+(CML2Controller.Now-t));
            b.inventory.RemoveItem(DLC1Content.Items.EquipmentMagazineVoid.itemIndex);
            }
            CharacterMaster peerMaster=UnityEngine.Object.Instantiate(MasterCatalog.FindMasterPrefab("YoungSasukeMonsterMaster")).GetComponent<CharacterMaster>();
            peerMaster.teamIndex=TeamIndex.Player;peerMaster.destroyOnBodyDeath=false;
            BodyIndex sasukeBody=RoR2.BodyCatalog.FindBodyIndex("YoungSasukeBody");
            peerMaster.loadout.bodyLoadoutManager.SetSkinIndex(sasukeBody,1);
            peerMaster.loadout.bodyLoadoutManager.SetSkillVariant(sasukeBody,3,0);
            // The master is spawned on the network before its body so that the body belongs to a
            // networked master.
            NetworkServer.Spawn(peerMaster.gameObject);
            foreach(RoR2.CharacterAI.BaseAI ai in peerMaster.GetComponents<RoR2.CharacterAI.BaseAI>())ai.enabled=false;
            CharacterBody peer=peerMaster.SpawnBody(origin+Vector3.left*4,Quaternion.identity);
            yield return new WaitForSeconds(.4f);
            // The peer must load skin 1 and the special in variant 0 of the player's skill family.
            Check("SavedBlackSharingan",peer.skinIndex==1&&peer.skillLocator.special.skillDef==locator.special.skillFamily.variants[0].skillDef,"");
            // The saved variant changes before the transform so that respawn later reads variant 1
            // from the loadout.
            peerMaster.loadout.bodyLoadoutManager.SetSkillVariant(sasukeBody,3,1);
            peer.skillLocator.special.SetBaseSkill(CML2Setup.special);
            peer.skillLocator.special.stock=1;peer.skillLocator.special.ExecuteIfReady();
            yield return new WaitForSeconds(1.4f);
            Check("BlackPeerTransform",CML2Controller.Active(peer)&&((SasukeVisual.Find(peer).transform.Find("AwakenedBlackCostume")).gameObject.activeSelf),"");
            peer.healthComponent.Suicide();yield return new WaitForSeconds(2);
            peerMaster.Respawn(origin+Vector3.left*4,Quaternion.identity);yield return new WaitForSeconds(.5f);
            // Respawn creates a new body, so the reference is fetched again before the final
            // check.
            peer=peerMaster.GetBody();
            // After respawn the ability must be inactive, the base costume shown and no stock
            // left.
            Check("BlackSavedRespawn",peer.skinIndex==1&&!CML2Controller.Active(peer)&&(SasukeVisual.Find(peer).transform.Find("ChuninCostume")).gameObject.activeSelf&&peer.skillLocator.special.stock==0,"skin="+peer.skinIndex+" stock="+peer.skillLocator.special.stock);
            Log.Info("CML2_EDGE_END");
            Application.Quit();
        }
    }
}
