/*
 * Fills the game's localization table with a survivor's display text in English and Korean: its
 * name, lore, skins, skills, passive and achievements, plus one item and the prompts of a rescue
 * NPC. Init only forwards to AddHenryTokens. AddHenryTokens builds each string and hands it to the
 * private Add helper, which writes one key three times: an unqualified entry, an "en" entry and a
 * "ko" entry. Numbers in the skill text come from local literals or from public static fields on
 * skill-state and component types, and Pct turns damage coefficients into percent text. Nothing is
 * returned or kept; the only effect is the run of Language.Add calls.
 */
using EvriNia.Modules;
using System;
using System.Linq;

namespace EvriNia.Survivors.Henry
{
    /// <summary>
    /// Holds no state apart from the Korean language code. All work happens when Init or
    /// AddHenryTokens is called.
    /// </summary>
    public static class HenryTokens
    {
        // English is the developer source language; Korean here. RoR2 resolves a token by the game language,
        // falling back to the "en" columns - so every language is always populated.
        private const string KO = "ko";

        /// <summary>
        /// Only forwards to AddHenryTokens. Calling either public method again repeats every
        /// Language.Add call with the same keys and text.
        /// </summary>
        public static void Init()
        {
            AddHenryTokens();
        }

        // one token, three columns: game language (auto-selects the display language), "en" (fallback), and Korean
        private static void Add(string token, string en, string ko)
        {
            // The English text is written twice, once without a language and once under "en",
            // while the Korean text is written only under KO. So the English argument backs two
            // entries and the Korean argument backs one.
            Language.Add(token, en);
            Language.Add(token, en, "en");
            Language.Add(token, ko, KO);
        }

        /// <summary>
        /// Turns a damage coefficient into whole-number percent text. The coefficient is multiplied
        /// by 100 and the "0" custom format rounds to the nearest integer, so 2.4f gives "240%",
        /// 0.75f gives "75%" and 8f gives "800%". Small float error, such as 240.0001 from 100f *
        /// 2.4f, disappears in that rounding.
        /// </summary>
        private static string Pct(float coefficient)
        {
            return string.Format("{0:0}%", 100f * coefficient);
        }

        public static void AddHenryTokens()
        {
            // Survivor token keys are this prefix plus a suffix. The achievement identifiers
            // further down spell the same text out as literals instead of using this variable, so
            // a change here does not reach them.
            string prefix = "DALVANIX_HENRY_";

            // This is the platform line break ("\r\n" on Windows, "\n" elsewhere). The
            // descriptions append it twice between hint lines to leave one blank line, and once
            // where a single line break is wanted.
            string descriptionText = Environment.NewLine;

            // Rifle per-shot damage range as coefficients, shown as 120%-240% through Pct. The
            // pistol range below is computed from these two values, so editing them changes both
            // gun descriptions.
            float rifleMin = 1.2f;
            float rifleMax = 2.4f;
            // Read from the charge-punch state, so the charge time in the Primary text follows
            // that field. Through {0:0.#} a value of 1.5 prints "1.5" and 2 prints "2". That
            // format uses the current culture, so some cultures print a comma as the decimal
            // separator.
            float chargeTime = EvriNia.Survivors.Henry.SkillStates.R6.ChargePunch.baseMaxChargeTime;

            // The name is the same string in all three columns.
            Add(prefix + "NAME", "dalvanix", "dalvanix");
            Add(prefix + "SUBTITLE", "Roblox R6", "로블록스 R6");
            // A color span opens after the first sentence and closes inside the last hint string,
            // so all six hint lines share the one color. The Korean argument repeats the same
            // markup structure, so both languages render the same way.
            Add(prefix + "DESCRIPTION", "A blocky R6 avatar who fights with bare fists and switches between Roblox gears." +
                "<color=#CCD3E0>" + descriptionText + descriptionText +
                "< ! > Tap Punch for quick alternating jabs. Hold it to charge a heavy punch that lunges forward." + descriptionText + descriptionText +
                "< ! > Hold Gear to draw a gun, then fire with Primary. Release to put it away." + descriptionText + descriptionText +
                "< ! > The Assault Rifle shreds crowds; the Pistol hits twice as hard per shot." + descriptionText + descriptionText +
                "< ! > Swap Gear to change guns, even while aiming. Each gun keeps its own ammo." + descriptionText + descriptionText +
                "< ! > Dash makes you invulnerable while it lasts." + descriptionText + descriptionText +
                "< ! > Press V to switch between first and third person.</color>" + descriptionText + descriptionText,
                "주먹과 로블록스 기어로 싸우는 블록 몸의 R6 아바타." +
                "<color=#CCD3E0>" + descriptionText + descriptionText +
                "< ! > 주먹을 짧게 누르면 양손 잽을 번갈아 날립니다. 누르고 있으면 차징해 앞으로 돌진하는 강펀치를 칩니다." + descriptionText + descriptionText +
                "< ! > 기어를 누르고 있으면 총을 꺼내 들고, 그 상태에서 기본 공격으로 사격합니다. 떼면 집어넣습니다." + descriptionText + descriptionText +
                "< ! > 돌격소총은 연사로 무리를 정리하고, 권총은 한 발 피해가 두 배입니다." + descriptionText + descriptionText +
                "< ! > 기어 교체는 총을 든 채로도 가능하며, 총마다 탄약이 따로 남습니다." + descriptionText + descriptionText +
                "< ! > 대시하는 동안에는 피해를 받지 않습니다." + descriptionText + descriptionText +
                "< ! > V 키로 1인칭과 3인칭을 바꿀 수 있습니다.</color>" + descriptionText + descriptionText);
            // Lore and the two outro lines are plain text with no formatting or markup.
            Add(prefix + "LORE", "It spawned in with the default pose, a blank stare, and no idea where it was. It punched the first thing that moved.",
                "기본 포즈와 멍한 표정으로 스폰됐다. 여기가 어딘지는 몰랐다. 일단 처음 움직이는 것부터 때렸다.");
            Add(prefix + "OUTRO_FLAVOR", "..and so it left, looking for the exit portal.", "..그렇게 그는 떠났다. 나가는 포털을 찾아서.");
            Add(prefix + "OUTRO_FAILURE", "..and so it vanished. Connection lost.", "..그렇게 그는 사라졌다. 연결이 끊어졌습니다.");

            // Skin display names, one for each skin key.
            Add(prefix + "DEFAULT_SKIN_NAME", "Default", "기본");
            Add(prefix + "MASTERY_SKIN_NAME", "Alternate", "대체");

            // Primary: tap/hold punch
            Add(prefix + "PRIMARY_PUNCH_NAME", "Punch", "주먹");
            // Jab damage is a literal 2.4f here (240%), and the charged maximum is Pct(8f), which
            // gives "800%". Both languages pass chargeTime and that percent in the same {0}/{1}
            // positions, so one edit to either value updates both texts.
            Add(prefix + "PRIMARY_PUNCH_DESCRIPTION",
                "Tap to throw alternating jabs for <style=cIsDamage>" + Pct(2.4f) + " damage</style>. " +
                string.Format("Hold to charge for up to <style=cIsUtility>{0:0.#}s</style>, then <style=cIsUtility>lunge</style> with a punch for up to <style=cIsDamage>{1} damage</style>.", chargeTime, Pct(8f)),
                "짧게 누르면 양손을 번갈아 잽을 날려 <style=cIsDamage>" + Pct(2.4f) + "의 피해</style>를 줍니다. " +
                string.Format("누르고 있으면 최대 <style=cIsUtility>{0:0.#}초</style> 동안 차징한 뒤 <style=cIsUtility>앞으로 돌진</style>하며 최대 <style=cIsDamage>{1}의 피해</style>를 줍니다.", chargeTime, Pct(8f)));

            // Secondary: the guns
            float rifleFireHz = 10f;
            // Each pistol shot is worth two rifle shots. With 1.2 and 2.4 from above, the range is
            // 2.4 to 4.8, printed as "240%-480%".
            float pistolHitMin = rifleMin * 2f, pistolHitMax = rifleMax * 2f;

            Add(prefix + "SECONDARY_RIFLE_NAME", "Gear: Assault Rifle", "기어: 돌격소총");
            // rifleFireHz prints "10" through {0:0}. The magazine size of 20 and the reload time
            // of 1.5s are literals passed only into these strings, not read from any other code,
            // so they change only when edited here.
            Add(prefix + "SECONDARY_RIFLE_DESCRIPTION",
                string.Format("<style=cIsUtility>Hold</style> to draw the assault rifle. While holding, press Primary to fire <style=cIsDamage>fully automatic</style> ({0:0} shots/s) for <style=cIsDamage>{1}-{2} damage</style> per shot. ", rifleFireHz, Pct(rifleMin), Pct(rifleMax)) +
                string.Format("Holds <style=cIsUtility>{0} rounds</style> and reloads automatically when empty ({1:0.#}s).", 20, 1.5f),
                string.Format("<style=cIsUtility>누르고 있으면</style> 돌격소총을 꺼내 듭니다. 든 상태에서 기본 공격을 누르면 <style=cIsDamage>연사</style>(초당 {0:0}발)하여 발당 <style=cIsDamage>{1}~{2}의 피해</style>를 줍니다. ", rifleFireHz, Pct(rifleMin), Pct(rifleMax)) +
                string.Format("탄창 <style=cIsUtility>{0}발</style>, 다 쓰면 자동 재장전({1:0.#}초).", 20, 1.5f));

            Add(prefix + "SECONDARY_PISTOL_NAME", "Gear: Pistol", "기어: 권총");
            // Built by concatenation instead of one format call, because the damage range is two
            // Pct results joined by "-" or "~". The 7 rounds and 1.2s reload are literals, like
            // those of the rifle.
            Add(prefix + "SECONDARY_PISTOL_DESCRIPTION",
                "<style=cIsUtility>Hold</style> to draw the pistol. While holding, each Primary press fires one shot for <style=cIsDamage>" + Pct(pistolHitMin) + "-" + Pct(pistolHitMax) + " damage</style>. " +
                string.Format("Holds <style=cIsUtility>{0} rounds</style> and reloads automatically when empty ({1:0.#}s).", 7, 1.2f),
                "<style=cIsUtility>누르고 있으면</style> 권총을 꺼내 듭니다. 든 상태에서 기본 공격을 누를 때마다 한 발씩 쏴 <style=cIsDamage>" + Pct(pistolHitMin) + "~" + Pct(pistolHitMax) + "의 피해</style>를 줍니다. " +
                string.Format("탄창 <style=cIsUtility>{0}발</style>, 다 쓰면 자동 재장전({1:0.#}초).", 7, 1.2f));

            Add(prefix + "SECONDARY_SLING_NAME", "Gear: Slingshot", "기어: 슬링샷");
            // The charge range runs from Pct(1.5f) = "150%" to Pct(9f) = "900%". 1.2f through
            // {2:0.#} prints "1.2".
            Add(prefix + "SECONDARY_SLING_DESCRIPTION",
                "<style=cIsUtility>Hold</style> to draw the slingshot. <style=cIsUtility>Hold Primary</style> to charge and release to lob a stone in an arc for " +
                string.Format("<style=cIsDamage>{0} to {1} damage</style> ({2:0.#}s to full charge). <style=cIsUtility>Unlimited</style> stones.", Pct(1.5f), Pct(9f), 1.2f),
                "<style=cIsUtility>누르고 있으면</style> 슬링샷을 꺼내 듭니다. <style=cIsUtility>기본 공격을 꾹 눌러</style> 충전하고 떼면 돌이 <style=cIsUtility>포물선</style>으로 날아가 " +
                string.Format("<style=cIsDamage>{0}~{1}의 피해</style>를 줍니다 (풀차지 {2:0.#}초). 돌은 <style=cIsUtility>무제한</style>입니다.", Pct(1.5f), Pct(9f), 1.2f));

            Add(prefix + "SECONDARY_SHOTGUN_NAME", "Gear: Shotgun", "기어: 샷건");
            // Each pellet shows 75%, so if all 12 pellets land one trigger press adds up to 900%.
            // The text states only the per-pellet value. Shell count 6 and reload 2.4s are
            // literals.
            Add(prefix + "SECONDARY_SHOTGUN_DESCRIPTION",
                string.Format("<style=cIsUtility>Hold</style> to draw the shotgun. Each Primary press fires <style=cIsDamage>{0} pellets</style> for ", 12) +
                "<style=cIsDamage>" + Pct(0.75f) + " damage</style> each. Short range. " +
                string.Format("Holds <style=cIsUtility>{0} shells</style>, reloads automatically ({1:0.#}s).", 6, 2.4f),
                string.Format("<style=cIsUtility>누르고 있으면</style> 샷건을 꺼내 듭니다. 기본 공격을 누를 때마다 <style=cIsDamage>탄알 {0}개</style>가 나가 ", 12) +
                "각각 <style=cIsDamage>" + Pct(0.75f) + "의 피해</style>를 줍니다. 사거리가 짧습니다. " +
                string.Format("탄창 <style=cIsUtility>{0}발</style>, 다 쓰면 자동 재장전({1:0.#}초).", 6, 2.4f));

            // Generic name/description for the shared hold-to-draw skill definition.
            Add(prefix + "SECONDARY_HOLD_NAME", "Gear", "기어");
            // This is the generic text for the shared hold-to-draw entry. It names no particular
            // gun, so it holds for whichever gear is in a slot.
            Add(prefix + "SECONDARY_HOLD_DESCRIPTION",
                "<style=cIsUtility>Hold</style> to draw your gear, Primary fires it. <style=cIsUtility>Swap Gear</style> switches between your 1st and 2nd weapon.",
                "<style=cIsUtility>누르고 있으면</style> 기어를 꺼내 들고 기본 공격으로 사격합니다. <style=cIsUtility>기어 교체</style>로 1번 무기와 2번 무기를 오갑니다.");

            // Names of the two weapon slots.
            Add(prefix + "GEAR_SLOT1", "1st Weapon", "1번 무기");
            // These are labels for the two gear slots, not skill names.
            Add(prefix + "GEAR_SLOT2", "2nd Weapon", "2번 무기");

            // Primary: punch
            Add(prefix + "PRIMARY_RAPID_NAME", "Rapid Punch", "연속 펀치");
            // Pct(0.5f) gives "50%". The same call is made once for each language.
            Add(prefix + "PRIMARY_RAPID_DESCRIPTION", "Throw fast alternating punches for <style=cIsDamage>" + Pct(0.5f) + " damage</style> each. No charge.", "양손을 빠르게 번갈아 쳐서 한 대당 <style=cIsDamage>" + Pct(0.5f) + "의 피해</style>를 줍니다. 차징은 없습니다.");
            Add(prefix + "PRIMARY_FULLPOWER_NAME", "FullPower Punch", "풀파워 펀치");
            // 20f through Pct prints "2000%". The 2.2s wind-up and 4.5s cooldown in the text below
            // are literals.
            float fpDamage = 20f;
            // Both languages format the same values: 2.2 and 4.5 print as "2.2" and "4.5" through
            // {0:0.#}.
            Add(prefix + "PRIMARY_FULLPOWER_DESCRIPTION",
                string.Format("Wind up for <style=cIsUtility>{0:0.#}s</style>, then punch for <style=cIsDamage>{1} damage</style>. ", 2.2f, Pct(fpDamage)) +
                "Enemies killed by the blow are <style=cIsUtility>launched far away</style>. " +
                string.Format("<style=cIsHealth>{0:0.#}s cooldown</style> after the punch.", 4.5f),
                string.Format("<style=cIsUtility>{0:0.#}초</style> 동안 힘을 모은 뒤 <style=cIsDamage>{1}의 피해</style>를 주는 주먹을 날립니다. ", 2.2f, Pct(fpDamage)) +
                "이 한 방으로 죽은 적은 <style=cIsUtility>멀리 날아갑니다</style>. " +
                string.Format("펀치 후 <style=cIsHealth>쿨다운 {0:0.#}초</style>.", 4.5f));

            // Each achievement needs a pair of keys, and the Tokens helpers build both from one
            // identifier string. The name line and the description line of one achievement
            // therefore have to pass the same identifier.
            Add(Tokens.GetAchievementNameToken("DALVANIX_HENRY_rapidPunchAchievement"), "dalvanix: I ONLY USE FISTS.",
                "dalvanix: 주먹만 쓴다.");
            Add(Tokens.GetAchievementDescriptionToken("DALVANIX_HENRY_rapidPunchAchievement"),
                string.Format("As dalvanix, kill {0} enemies with your fists.", 100),
                string.Format("dalvanix로 주먹으로 적 {0}명을 처치하세요.", 100));

            Add(Tokens.GetAchievementNameToken("DALVANIX_HENRY_slingshotAchievement"), "dalvanix: i need other Weapon...",
                "dalvanix: 다른 무기가 필요해...");
            // The kill count of 250 is a literal that appears in both language strings, so a
            // change has to be made in both.
            Add(Tokens.GetAchievementDescriptionToken("DALVANIX_HENRY_slingshotAchievement"),
                string.Format("As dalvanix, kill {0} enemies with guns. Unlocks the Slingshot.", 250),
                string.Format("dalvanix로 총 기어로 적 {0}명을 처치하세요. 슬링샷이 해금됩니다.", 250));

            // Passive: respawn
            Add(prefix + "PASSIVE_NAME", "Roblox Player", "로블록스 플레이어");
            // The health value is given as 50f and printed with "{0:0}%", which gives "50%"
            // directly. Pct would need 0.5f to print the same thing. 3f and 2f print "3" and "2"
            // through {0:0.#}.
            Add(prefix + "PASSIVE_DESCRIPTION", "On death, you <style=cDeath>shatter into blocks</style>. " +
                string.Format("<style=cIsUtility>[Respawn - unlock: die {0} times]</style> ", 25) +
                string.Format("Once per stage, you <style=cIsHealing>reassemble</style> on the spot after {0:0.#}s ", 3f) +
                string.Format("with <style=cIsHealing>{0:0}% health</style> and {1:0.#}s of invincibility (Dio's Best Friend is used first).",
                    50f, 2f),
                "죽으면 몸이 <style=cDeath>블록 조각으로 와르르 부서집니다</style>. " +
                string.Format("<style=cIsUtility>[리스폰 - 해금: {0}번 죽기]</style> ", 25) +
                string.Format("스테이지마다 1번, {0:0.#}초 뒤 그 자리에서 <style=cIsHealing>다시 조립</style>됩니다. ", 3f) +
                string.Format("<style=cIsHealing>체력 {0:0}%</style>, {1:0.#}초 무적 (디오의 가장 친한 친구가 있으면 그걸 먼저 씀).",
                    50f, 2f));
            // The death count in this achievement (25) is typed again in the passive text above,
            // so the two numbers only match as long as both literals are edited together.
            Add(Tokens.GetAchievementNameToken("DALVANIX_HENRY_respawnAchievement"), "dalvanix: Oof",
                "dalvanix: 으악");
            Add(Tokens.GetAchievementDescriptionToken("DALVANIX_HENRY_respawnAchievement"),
                string.Format("As dalvanix, die {0} times. Unlocks Respawn.", 25),
                string.Format("dalvanix로 {0}번 죽으세요. 리스폰 패시브가 해금됩니다.", 25));

            // Utility: a short dash that blots out all incoming damage while it lasts
            Add(prefix + "UTILITY_DASH_NAME", "Dash", "대시");
            // The 300 armor figure is part of the literal text in both languages, not a formatted
            // value.
            Add(prefix + "UTILITY_DASH_DESCRIPTION",
                "Dash a short distance in your movement direction. <style=cIsUtility>You cannot be hit during the dash</style>, and gain <style=cIsUtility>300 armor</style> briefly afterwards.",
                "이동 방향으로 짧게 대시합니다. <style=cIsUtility>대시 중에는 피해를 받지 않고</style>, 끝난 뒤 잠시 <style=cIsUtility>방어력 300</style>을 얻습니다.");

            // Utility: fire a hook within range; latch on terrain and pull forward, or strike an enemy.
            Add(prefix + "UTILITY_GRAPPLE_NAME", "Grappling Hook", "그래플링 훅");
            // Every number is read from static fields on the grapple state, so the text follows
            // those fields. Range and the two cooldowns go through {0:0}, which rounds a
            // fractional value to a whole number (4.6 prints "5"). chainWindow keeps one decimal,
            // and maxChain is inserted with default formatting.
            Add(prefix + "UTILITY_GRAPPLE_DESCRIPTION",
                string.Format("Fire a hook up to <style=cIsUtility>{0:0}m</style> and <style=cIsUtility>pull yourself</style> to where it lands. ", EvriNia.Survivors.Henry.SkillStates.R6.R6Grapple.range) +
                "Hooking an enemy pulls you in for a punch dealing <style=cIsDamage>" + Pct(EvriNia.Survivors.Henry.SkillStates.R6.R6Grapple.punchDamage) + " damage</style>. Press jump to let go. " +
                string.Format("After hooking an enemy, use it again within <style=cIsUtility>{0:0.#}s</style> for free (up to {1} times in a row). ", EvriNia.Survivors.Henry.SkillStates.R6.R6Grapple.chainWindow, EvriNia.Survivors.Henry.SkillStates.R6.R6Grapple.maxChain) +
                string.Format("Cooldown <style=cIsUtility>{0:0}s</style>, or <style=cIsUtility>{1:0}s</style> if you miss. No fall damage after pulling.", EvriNia.Survivors.Henry.SkillStates.R6.R6Grapple.hitCooldown, EvriNia.Survivors.Henry.SkillStates.R6.R6Grapple.missCooldown),
                string.Format("최대 <style=cIsUtility>{0:0}m</style>까지 갈고리를 쏴서 걸린 곳으로 <style=cIsUtility>끌려갑니다</style>. ", EvriNia.Survivors.Henry.SkillStates.R6.R6Grapple.range) +
                "적에게 걸리면 끌려가서 <style=cIsDamage>" + Pct(EvriNia.Survivors.Henry.SkillStates.R6.R6Grapple.punchDamage) + "의 피해</style>로 펀치합니다. 점프를 누르면 놓습니다. " +
                string.Format("적에게 펀치한 뒤 <style=cIsUtility>{0:0.#}초</style> 안에 다시 쓰면 쿨타임 없이 한 번 더 (최대 {1}번 연속). ", EvriNia.Survivors.Henry.SkillStates.R6.R6Grapple.chainWindow, EvriNia.Survivors.Henry.SkillStates.R6.R6Grapple.maxChain) +
                string.Format("쿨타임 <style=cIsUtility>{0:0}초</style>, 빗나가면 <style=cIsUtility>{1:0}초</style>. 끌려간 뒤 낙하 피해 없음.", EvriNia.Survivors.Henry.SkillStates.R6.R6Grapple.hitCooldown, EvriNia.Survivors.Henry.SkillStates.R6.R6Grapple.missCooldown));
            Add(Tokens.GetAchievementNameToken("DALVANIX_HENRY_grappleAchievement"), "dalvanix: Get Over Here",
                "dalvanix: 이리 와");
            // This description counts bomb jumps (50) even though the achievement identifier names
            // the grapple. The count is a literal in both languages.
            Add(Tokens.GetAchievementDescriptionToken("DALVANIX_HENRY_grappleAchievement"),
                string.Format("As dalvanix, Bomb Jump {0} times. Unlocks the Grappling Hook.", 50),
                string.Format("dalvanix로 폭탄 점프를 {0}번 쓰세요. 그래플링 훅이 해금됩니다.", 50));

            // Utility: bomb jump - blast the ground at your feet, rolling you off in the facing direction
            float bombDamage = 4f;
            // A self-damage coefficient of 1f prints as "100%". The "non-lethal" note is text
            // only, not a value.
            float bombSelf = 1f;
            Add(prefix + "UTILITY_BOMBJUMP_NAME", "Bomb Jump", "폭탄 점프");
            // The blast radius of 10 is a literal that prints "10" through {0:0}. bombDamage 4f
            // prints "400%".
            Add(prefix + "UTILITY_BOMBJUMP_DESCRIPTION",
                "Blow up a bomb at your feet and <style=cIsUtility>flip through the air</style> toward where you are looking. " +
                string.Format("Enemies within <style=cIsUtility>{0:0}m</style> take <style=cIsDamage>{1} damage</style>. ", 10f, Pct(bombDamage)) +
                "<style=cDeath>You take " + Pct(bombSelf) + " damage</style> (non-lethal). No fall damage on landing.",
                "발밑에서 폭탄을 터뜨려 <style=cIsUtility>보는 방향으로 구르며</style> 날아오릅니다. " +
                string.Format("반경 <style=cIsUtility>{0:0}m</style> 안의 적에게 <style=cIsDamage>{1}의 피해</style>를 줍니다. ", 10f, Pct(bombDamage)) +
                "<style=cDeath>자신도 " + Pct(bombSelf) + "의 피해</style>를 받습니다(이 피해로는 죽지 않음). 착지할 때 낙하 피해는 없습니다.");
            Add(Tokens.GetAchievementNameToken("DALVANIX_HENRY_bombJumpAchievement"), "dalvanix: RollRollRoll",
                "dalvanix: 굴러굴러굴러");
            // The unlock condition counts dashes (75), with the same literal in both languages.
            Add(Tokens.GetAchievementDescriptionToken("DALVANIX_HENRY_bombJumpAchievement"),
                string.Format("As dalvanix, dash {0} times. Unlocks Bomb Jump.", 75),
                string.Format("dalvanix로 대시를 {0}번 사용하세요. 폭탄 점프가 해금됩니다.", 75));

            Add(Tokens.GetAchievementNameToken("DALVANIX_HENRY_fullPowerPunchAchievement"), "dalvanix: Don't Bother me.",
                "dalvanix: 귀찮개 하지 마라");
            // The English text says "Special Punch Skill" and the Korean text says "special
            // skill". Both use the same count, 100.
            Add(Tokens.GetAchievementDescriptionToken("DALVANIX_HENRY_fullPowerPunchAchievement"),
                string.Format("As dalvanix, kill {0} enemies with charged punches. Unlocks Special Punch Skill :)", 100),
                string.Format("dalvanix로 차징 주먹으로 적 {0}명을 처치하세요. 특별한 스킬이 해금됩니다 :)", 100));

            // Secondary: guard / parry. Hold to guard (reduced damage, slower); a hit inside the parry
            // window is negated, stuns everything in front and sends parried projectiles back.
            float guardReduction = 0.6f;
            // Guard values as shown to the player: 0.6 becomes "60% less damage", 0.4 becomes "40%
            // slower", and parryDamage 4 becomes "400%". parryStun 1 prints "1" through {1:0.#}.
            float guardSpeedLoss = 0.4f;
            // parryWindow is printed with {0:0.##}, which keeps 0.25 as "0.25". With {0:0.#} it
            // would round to "0.3".
            float parryWindow = 0.25f;
            float parryStun = 1f;
            float parryDamage = 4f;

            Add(prefix + "SECONDARY_GUARD_NAME", "Guard", "가드");
            // parryDamage fills both the counter-punch slot {0} and the reflected-projectile slot
            // {2}, so the two numbers always match. A single descriptionText puts the final note
            // on the next line, with no blank line before it.
            Add(prefix + "SECONDARY_GUARD_DESCRIPTION",
                "Hold to raise your guard: take <style=cIsUtility>" + Pct(guardReduction) + " less damage</style> but move " + Pct(guardSpeedLoss) + " slower. " +
                string.Format("Get hit within <style=cIsUtility>{0:0.##}s</style> of raising it to <style=cIsDamage>parry</style>: take no damage and punch enemies in front of you for ", parryWindow) +
                string.Format("<style=cIsDamage>{0} damage</style>, stunning them for {1:0.#}s. Parried projectiles fly back at the shooter for <style=cIsDamage>{2} damage</style>. ", Pct(parryDamage), parryStun, Pct(parryDamage)) +
                "You can still jab while guarding; charged punches break the guard." + descriptionText +
                "<style=cIsUtility>With this skill you cannot use gears.</style>",
                "누르고 있으면 가드를 올립니다. <style=cIsUtility>받는 피해 " + Pct(guardReduction) + " 감소</style>, 대신 이동 속도 " + Pct(guardSpeedLoss) + " 감소. " +
                string.Format("가드를 올린 뒤 <style=cIsUtility>{0:0.##}초</style> 안에 맞으면 <style=cIsDamage>패링</style>: 피해를 받지 않고 앞쪽 적에게 ", parryWindow) +
                string.Format("<style=cIsDamage>피해 {0}</style>의 반격, {1:0.#}초 기절. 패링한 투사체는 쏜 적에게 <style=cIsDamage>피해 {2}</style>로 되돌아갑니다. ", Pct(parryDamage), parryStun, Pct(parryDamage)) +
                "가드 중에도 잽은 쓸 수 있고, 차징 펀치를 쓰면 가드가 풀립니다." + descriptionText +
                "<style=cIsUtility>이 스킬을 고르면 기어(총)를 쓸 수 없습니다.</style>");
            Add(Tokens.GetAchievementNameToken("DALVANIX_HENRY_guardAchievement"), "dalvanix: Hands Up",
                "dalvanix: 가드 올려");
            // 50000 is inserted with default formatting, which adds no thousands separator, so
            // both languages print "50000".
            Add(Tokens.GetAchievementDescriptionToken("DALVANIX_HENRY_guardAchievement"),
                string.Format("As dalvanix, deal {0} total damage with your fists. Unlocks Guard.", 50000),
                string.Format("dalvanix로 맨손(주먹)으로 누적 피해 {0}을 주세요. 가드가 해금됩니다.", 50000));

            // Swap Gear: toggles the Secondary slot between the player's 1st and 2nd gear pick.
            Add(prefix + "SPECIAL_SWAP_NAME", "Swap Gear", "기어 교체");
            // Plain text only; the Korean text adds nothing that the English text lacks.
            Add(prefix + "SPECIAL_SWAP_DESCRIPTION",
                "Switch your Secondary gear between your <style=cIsUtility>1st</style> and <style=cIsUtility>2nd weapon</style>. Works while aiming. Each gear keeps its own ammo.",
                "보조 기어를 <style=cIsUtility>1번 무기</style>와 <style=cIsUtility>2번 무기</style> 사이에서 바꿉니다. 기어를 든 채로도 바꿀 수 있고, 기어마다 탄약이 따로 남습니다.");

            // The sword damage percents ("100%" and "250%") are computed once and reused in both
            // language strings. The 2s recovery time is a literal.
            string swordHit1 = Pct(1f);
            string swordHit4 = Pct(2.5f);
            Add(prefix + "PRIMARY_SWORD_NAME", "Classic Sword", "클래식 검");
            Add(prefix + "PRIMARY_SWORD_DESCRIPTION",
                "Swing the classic Roblox sword. Hits 1-3 deal <style=cIsDamage>" + swordHit1 + " damage</style>, the 4th is a lunging stab for <style=cIsDamage>" + swordHit4 + " damage</style>. " +
                string.Format("After the 4th hit the sword needs <style=cIsUtility>{0:0.#}s</style> to recover.", 2f),
                "로블록스 클래식 검을 휘두릅니다. 1~3타 <style=cIsDamage>피해 " + swordHit1 + "</style>, 4타는 앞으로 찌르며 돌진해 <style=cIsDamage>피해 " + swordHit4 + "</style>. " +
                string.Format("4타 뒤 <style=cIsUtility>{0:0.#}초</style> 쿨타임.", 2f));

            // Pipe damage comes from static fields on the pipe-swing state, so both hits in the
            // text follow those fields.
            string pipeHit1Pct = Pct(EvriNia.Survivors.Henry.SkillStates.R6.R6PipeSwing.pipeHit1Damage);
            string pipeHit2Pct = Pct(EvriNia.Survivors.Henry.SkillStates.R6.R6PipeSwing.pipeHit2Damage);
            Add(prefix + "PRIMARY_PIPE_NAME", "Steel Pipe", "쇠파이프");
            // pipePulverizeTime prints as whole seconds through {0:0}, and pipeCooldown keeps one
            // decimal through {1:0.#}. The Korean text uses the same two fields in the same order.
            Add(prefix + "PRIMARY_PIPE_DESCRIPTION",
                "Slow, heavy swings. A diagonal downward swing for <style=cIsDamage>" + pipeHit1Pct + " damage</style>, then a backhand sweep for <style=cIsDamage>" + pipeHit2Pct + " damage</style>. " +
                string.Format("Enemies hit are <style=cIsDamage>Pulverized</style> (armor reduced) for {0:0}s. After the 2nd hit, wait <style=cIsUtility>{1:0.#}s</style>.", EvriNia.Survivors.Henry.SkillStates.R6.R6PipeSwing.pipePulverizeTime, EvriNia.Survivors.Henry.SkillStates.R6.R6PipeSwing.pipeCooldown),
                "느리고 묵직하게 휘두릅니다. 비스듬히 내려치기 <style=cIsDamage>피해 " + pipeHit1Pct + "</style>, 이어서 되받아 휘두르기 <style=cIsDamage>피해 " + pipeHit2Pct + "</style>. " +
                string.Format("맞은 적은 {0:0}초 동안 <style=cIsDamage>방어력 감소</style>. 2타 뒤 <style=cIsUtility>{1:0.#}초</style> 쿨타임.", EvriNia.Survivors.Henry.SkillStates.R6.R6PipeSwing.pipePulverizeTime, EvriNia.Survivors.Henry.SkillStates.R6.R6PipeSwing.pipeCooldown));

            Add(Tokens.GetAchievementNameToken("DALVANIX_HENRY_pipeAchievement"), "dalvanix: Blunt Force", "dalvanix: 둔기");
            // The melee kill count of 500 is a literal in both languages.
            Add(Tokens.GetAchievementDescriptionToken("DALVANIX_HENRY_pipeAchievement"),
                string.Format("As dalvanix, defeat {0} enemies in melee. Unlocks the Steel Pipe.", 500),
                string.Format("dalvanix로 근접 공격으로 적 {0}명을 처치하세요. 쇠파이프가 해금됩니다.", 500));
            Add(Tokens.GetAchievementNameToken("DALVANIX_HENRY_classicSwordAchievement"), "dalvanix: Old but Gold",
                "dalvanix: 근본");
            // This condition is picking up an item, not a count, so there are no format arguments.
            Add(Tokens.GetAchievementDescriptionToken("DALVANIX_HENRY_classicSwordAchievement"),
                "As dalvanix, pick up the legendary item Classic Sword. Unlocks the Classic Sword primary.",
                "dalvanix로 전설 아이템 '클래식 검'을 주우세요. 좌클릭 클래식 검이 해금됩니다.");

            // Classic Sword item
            string classicKey = "DALVANIX_ITEM_CLASSICSWORD_";
            // Item keys use their own prefix with NAME, PICKUP, DESC and LORE suffixes, so they
            // are kept apart from the survivor keys above.
            Add(classicKey + "NAME", "Classic Sword", "클래식 검");
            Add(classicKey + "PICKUP", "dalvanix: unlock the Classic Sword. Others: dalvanix backup fights by your side.",
                "dalvanix: 클래식 검 해금. 다른 캐릭터: dalvanix 지원군이 함께 싸운다.");
            // A stack style marks the "+1 per stack" rule. The base count of 2 and the 35s return
            // time are literals, and {0:0} prints 35f as "35".
            Add(classicKey + "DESC",
                "<style=cIsUtility>As dalvanix:</style> permanently unlocks the <style=cIsDamage>Classic Sword</style> primary." + descriptionText +
                string.Format("<style=cIsUtility>Other survivors:</style> <style=cIsUtility>{0}</style> <style=cStack>(+1 per stack)</style> dalvanix backups with random avatars and skills follow and fight for you ", 2) +
                string.Format("at <style=cIsHealing>100% stats</style> (they do not copy your items). Fallen backups return every <style=cIsUtility>{0:0}s</style>.", 35f),
                "<style=cIsUtility>dalvanix:</style> 좌클릭 <style=cIsDamage>클래식 검</style>이 영구 해금됩니다." + descriptionText +
                string.Format("<style=cIsUtility>다른 캐릭터:</style> 랜덤 아바타·스킬의 dalvanix 지원군 <style=cIsUtility>{0}명</style> <style=cStack>(겹칠 때마다 +1)</style>이 따라다니며 함께 싸웁니다. ", 2) +
                string.Format("<style=cIsHealing>능력치 100%</style>, 아이템은 복사하지 않습니다. 쓰러진 지원군은 <style=cIsUtility>{0:0}초</style>마다 다시 옵니다.", 35f));
            Add(classicKey + "LORE", "A plain sword from the very first days. It never needed anything else.",
                "아주 오래전부터 있던 평범한 검. 다른 건 필요 없었다.");

            // Special: invincible attack whose form follows what you hold
            Add(prefix + "SPECIAL_DOMAIN_NAME", "Ultimate", "궁극기");
            // The three forms use Pct(30f) = "3000%", Pct(0.8f) = "80%" and Pct(2.5f) = "250%".
            // The range of 60 and the 2s spray time print as whole numbers.
            Add(prefix + "SPECIAL_DOMAIN_DESCRIPTION",
                "<style=cIsUtility>Invincible</style> while casting. Attack forward based on what you hold:" + descriptionText +
                string.Format("<style=cIsDamage>Fists</style>: a shockwave up to {0:0}m for <style=cIsDamage>{1}</style>. ", 60f, Pct(30f)) +
                string.Format("<style=cIsDamage>Gun</style>: spray for {0:0}s (<style=cIsDamage>{1}</style> per shot). ", 2f, Pct(0.8f)) +
                string.Format("<style=cIsDamage>Sword</style>: {0} flying slashes (<style=cIsDamage>{1}</style> each, piercing).", 12, Pct(2.5f)),
                "쓰는 동안 <style=cIsUtility>무적</style>. 손에 든 것에 따라 앞으로 공격합니다." + descriptionText +
                string.Format("<style=cIsDamage>맨주먹</style>: {0:0}m 까지 충격파 <style=cIsDamage>{1}</style>. ", 60f, Pct(30f)) +
                string.Format("<style=cIsDamage>총</style>: {0:0}초 동안 난사 (한 발 <style=cIsDamage>{1}</style>). ", 2f, Pct(0.8f)) +
                string.Format("<style=cIsDamage>검</style>: 날아가는 참격 {0}개 (관통, 하나당 <style=cIsDamage>{1}</style>).", 12, Pct(2.5f)));

            // All six values in the Unstoppable text are read from static fields on its skill
            // state, so the text changes when those fields change.
            float slamDamage = EvriNia.Survivors.Henry.SkillStates.R6.R6Unstoppable.slamDamage;
            float slamRadius = EvriNia.Survivors.Henry.SkillStates.R6.R6Unstoppable.slamRadius;
            float ubDuration = EvriNia.Survivors.Henry.SkillStates.R6.R6Unstoppable.unstoppableDuration;
            float ubMoveBonus = EvriNia.Survivors.Henry.SkillStates.R6.R6Unstoppable.unstoppableMoveBonus;
            float ubDmgBonus = EvriNia.Survivors.Henry.SkillStates.R6.R6Unstoppable.unstoppableDamageBonus;
            float ubCooldown = EvriNia.Survivors.Henry.SkillStates.R6.R6Unstoppable.unstoppableCooldown;
            Add(prefix + "SPECIAL_UNSTOPPABLE_NAME", "1x1x1x1: Unstoppable", "1x1x1x1: 언스토퍼블");
            // The Korean text puts slamRadius first and slamDamage second as its own {0}/{1}, to
            // fit its word order. The English text uses the opposite order.
            Add(prefix + "SPECIAL_UNSTOPPABLE_DESCRIPTION",
                string.Format("Roar in place, then smash the ground for <style=cIsDamage>{0} damage</style> around you ({1:0}m). ", Pct(slamDamage), slamRadius) +
                string.Format("Then for <style=cIsUtility>{0:0}s</style>, gain <style=cIsUtility>+{1} movement speed</style> ", ubDuration, Pct(ubMoveBonus)) +
                "and <style=cIsDamage>+" + Pct(ubDmgBonus) + " damage</style>. <style=cIsUtility>Immune to stuns and knockback</style> from the roar until it ends. " +
                string.Format("Cleanses current stuns. Cooldown {0:0}s.", ubCooldown),
                string.Format("제자리에서 포효한 뒤 바닥을 내리쳐 주변 {0:0}m 에 <style=cIsDamage>피해 {1}</style>. ", slamRadius, Pct(slamDamage)) +
                string.Format("그 뒤 <style=cIsUtility>{0:0}초</style> 동안 <style=cIsUtility>이동 속도 +{1}</style>, ", ubDuration, Pct(ubMoveBonus)) +
                "<style=cIsDamage>피해 +" + Pct(ubDmgBonus) + "</style>. 포효부터 끝날 때까지 <style=cIsUtility>기절·넉백 면역</style>. " +
                string.Format("걸려 있던 기절은 바로 풀립니다. 쿨타임 {0:0}초.", ubCooldown));
            Add(Tokens.GetAchievementNameToken("DALVANIX_HENRY_unstoppableAchievement"), "dalvanix: Can't Stop Me",
                "dalvanix: 멈출 수 없어");
            // The Korean format swaps the argument order to match its sentence: 25f fills
            // "{0:0}%", which gives "25%", and 100 fills {1}. The English text passes 100 first
            // and 25f second.
            Add(Tokens.GetAchievementDescriptionToken("DALVANIX_HENRY_unstoppableAchievement"),
                string.Format("As dalvanix, defeat {0} enemies while at or below {1:0}% health. Unlocks 1x1x1x1: Unstoppable.", 100, 25f),
                string.Format("dalvanix로 체력 {0:0}% 이하일 때 적 {1}명을 처치하세요. 1x1x1x1: 언스토퍼블이 해금됩니다.", 25f, 100));

            // Special: summon persistent copies of yourself
            float copyHealth = 0.5f;
            // Summoned copies are shown at Pct(0.5f) = "50%" health and damage. The text states 2
            // copies per use and at most 4 at once.
            float copyDamage = 0.5f;
            Add(prefix + "SPECIAL_SUMMON_NAME", "Reinforcements", "지원군 소환");
            // The closing note comes after a single line break and is styled the same way as the
            // rule notes in the guard text.
            Add(prefix + "SPECIAL_SUMMON_DESCRIPTION",
                string.Format("Summon <style=cIsUtility>{0}</style> copies of yourself that <style=cIsUtility>inherit your items</style> ", 2) +
                "with <style=cIsHealing>" + Pct(copyHealth) + " health</style> and <style=cIsDamage>" + Pct(copyDamage) + " damage</style>. They follow you until they die or the stage ends. " +
                string.Format("Up to {0} at once; using it again replaces the oldest.", 4) +
                descriptionText + "<style=cIsUtility>With this skill your gear is fixed to the 1st weapon.</style>",
                string.Format("<style=cIsUtility>내 아이템을 복사한</style> 분신을 <style=cIsUtility>{0}명</style> 소환합니다. ", 2) +
                "<style=cIsHealing>체력 " + Pct(copyHealth) + "</style>, <style=cIsDamage>피해 " + Pct(copyDamage) + "</style>. 죽거나 스테이지가 끝날 때까지 따라다니며 싸웁니다. " +
                string.Format("동시에 최대 {0}명, 다시 쓰면 오래된 분신부터 교체됩니다.", 4) +
                descriptionText + "<style=cIsUtility>이 스킬을 고르면 기어는 1번 무기로 고정됩니다.</style>");
            Add(Tokens.GetAchievementNameToken("DALVANIX_HENRY_summonAchievement"), "dalvanix: Copy Paste",
                "dalvanix: 복사 붙여넣기");
            // The count of 25 uses is a literal in both languages.
            Add(Tokens.GetAchievementDescriptionToken("DALVANIX_HENRY_summonAchievement"),
                string.Format("As dalvanix, use Goobo Jr. {0} times. Unlocks Reinforcements.", 25),
                string.Format("dalvanix로 구보 주니어를 {0}번 사용하세요. 지원군 소환이 해금됩니다.", 25));

            Add(Tokens.GetAchievementNameToken("DALVANIX_HENRY_masteryAchievement"), "dalvanix: Mastery",
                "dalvanix: 마스터리");
            // No numbers, only fixed text in both languages.
            Add(Tokens.GetAchievementDescriptionToken("DALVANIX_HENRY_masteryAchievement"),
                "As dalvanix, beat the game or obliterate on Monsoon. Unlocks Ultimate.",
                "dalvanix로 몬순 난이도에서 게임을 클리어하거나 소멸하세요. 궁극기가 해금됩니다.");

            Add(Tokens.GetAchievementNameToken("DALVANIX_HENRY_shotgunAchievement"), "dalvanix: Going Deeper",
                "dalvanix: 더 깊이");
            // The stage number 5 is inserted with default formatting.
            Add(Tokens.GetAchievementDescriptionToken("DALVANIX_HENRY_shotgunAchievement"),
                string.Format("As dalvanix, reach stage {0} in a single run. Unlocks the Shotgun.", 5),
                string.Format("dalvanix로 한 판에서 스테이지 {0}에 도달하세요. 샷건이 해금됩니다.", 5));

            // Hidden quest: wake the NPC lying somewhere in stages 1-5
            Add(Tokens.GetAchievementNameToken("DALVANIX_HENRY_zentatecRescueAchievement"), "dalvanix: Wake Up",
                "dalvanix: 일어나");
            // The stage range "1-5" is part of the literal text, not a formatted value.
            Add(Tokens.GetAchievementDescriptionToken("DALVANIX_HENRY_zentatecRescueAchievement"),
                "As dalvanix, find napper505 lying somewhere in stages 1-5 and wake them up.",
                "dalvanix로 스테이지 1~5 어딘가에 쓰러져 있는 napper505 를 찾아 깨우세요.");
            // The keys are read from public members of the rescue NPC component, so the component
            // and this table use the same key strings. The display name is identical in all
            // columns.
            Add(EvriNia.Survivors.Henry.Components.R6RescueNpc.NameToken, "napper505", "napper505");
            Add(EvriNia.Survivors.Henry.Components.R6RescueNpc.PromptToken, "Wake up", "깨우기");
            // These messages carry their own style tags, so the color comes with the localized
            // string itself.
            Add(EvriNia.Survivors.Henry.Components.R6RescueNpc.WokeToken, "<style=cIsUtility>napper505 woke up and joined you!</style>", "<style=cIsUtility>napper505 가 깨어나서 동료가 됐다!</style>");
            Add(EvriNia.Survivors.Henry.Components.R6RescueNpc.HintToken,
                "<style=cIsUtility>Someone is lying somewhere on this stage...</style>",
                "<style=cIsUtility>이 스테이지 어딘가에 누군가 쓰러져 있다...</style>");
            // This text is plain, with no style tag, unlike the woke and hint messages above.
            Add(EvriNia.Survivors.Henry.Components.R6RescueNpc.OnlyBlueToken, "Only dalvanix can wake napper505.",
                "napper505 는 dalvanix 만 깨울 수 있다.");

        }
    }
}
