/*
 * Builds the in-game skill names and descriptions from the current SasukeTuning values and
 * registers them with LanguageAPI under fixed tokens. N and P turn config numbers into text. The
 * four properties and Refresh build the same sentences from those numbers. Every string reads
 * .Value when it is built, so SasukeTuning.Init must bind the entries first. Refresh must run
 * again before edited values appear.
 */
using R2API;
using System.Globalization;
using TMPro;
using UnityEngine;
using RoR2;
using UnityEngine.Networking;
using System.Linq;
using KinematicCharacterController;
using UnityEngine.Events;
using RoR2.Projectile;
using RoR2.Skills;

namespace EvriNia {
	public static class SasukeText {
		/// <summary>
		/// Formats with at most two decimals in the invariant culture, so a point is the decimal
		/// separator on any locale: 4.5 gives "4.5", 2 gives "2", 0.333 gives "0.33".
		/// </summary>
		static string N(float x) { return x.ToString("0.##", CultureInfo.InvariantCulture); }
		/// <summary>
		/// Turns a damage coefficient into a highlighted percentage: 2.5 becomes "250%" inside the
		/// cIsDamage style tag.
		/// </summary>
		static string P(float x) { return "<style=cIsDamage>" + N(x * 100f) + "%</style>"; }
		public static string Primary {
			get { return "Hold to chain a forward punch, rising kick and downward heel strike for " + P(SasukeTuning.Punch.Value) + ", " + P(SasukeTuning.Kick.Value) + " and " + P(SasukeTuning.Heel.Value) + " damage. Usable in the air."; }
		}
		public static string Secondary {
			get {
				return "Form hand signs, then launch an aim-directed fireball that explodes for " + P(SasukeTuning.FireDamage.Value) + " damage in a " + N(SasukeTuning.FireRadius.Value) + "m radius.";
			}
		}

		public static string Utility {
			// The carry speed bonus is an additive fraction printed without the damage style, so
			// the default 1.2 reads as "+120%".
			get { return "Hold Utility to charge; release to carry until contact. Press Utility again to cancel. Charge for " + N(SasukeTuning.ChargeSeconds.Value) + "s to increase damage from " + P(SasukeTuning.ChidoriMin.Value) + " to " + P(SasukeTuning.ChidoriMax.Value) + ". Carry grants +" + N(SasukeTuning.ChidoriSpeed.Value * 100f) + "% movement speed and blocks other attacks. Impact hits a " + N(SasukeTuning.ChidoriBlast.Value) + "m area. Curse Mark increases only the fully charged blast to " + N(SasukeTuning.EmpoweredChidoriBlast.Value) + "m."; }
		}
		public static string Special {
			get { return "Empower yourself for " + N(SasukeTuning.CurseDuration.Value) + "s: +" + N(SasukeTuning.CurseDamage.Value * 100f) + "% damage and +" + N(SasukeTuning.CurseSpeed.Value * 100f) + "% movement speed. Fireball gains an additional " + N(SasukeTuning.CurseFireDamage.Value) + "× damage and " + N(SasukeTuning.CurseFireRadius.Value) + "× blast radius. Fully charged Chidori gains a " + N(SasukeTuning.EmpoweredChidoriBlast.Value) + "m purple blast. Does not stack."; }
		}

		public static void Refresh() {
			// Token names mix styles (SASUKE_PRIMARY beside SasukeSecondary_NAME), so each must be
			// matched exactly wherever a skill refers to it.
			LanguageAPI.Add("SASUKE_PRIMARY", "Lion’s Barrage");
			LanguageAPI.Add("SASUKE_PRIMARY_DESC", Primary);
			LanguageAPI.Add("SasukeSecondary_NAME", "Fire Style: Fireball Jutsu");
			LanguageAPI.Add("SasukeSecondary_DESC", "Form hand signs, then launch an aim-directed fireball that explodes for " + P(SasukeTuning.FireDamage.Value) + " damage in a " + N(SasukeTuning.FireRadius.Value) + "m radius.");
			LanguageAPI.Add("SasukeUtility_NAME", "Chidori");
			LanguageAPI.Add("SasukeUtility_DESC", "Hold Utility to charge; release to carry until contact. Press Utility again to cancel. Charge for " + N(SasukeTuning.ChargeSeconds.Value) + "s to increase damage from " + P(SasukeTuning.ChidoriMin.Value) + " to " + P(SasukeTuning.ChidoriMax.Value) + ". Carry grants +" + N(SasukeTuning.ChidoriSpeed.Value * 100f) + "% movement speed and blocks other attacks. Impact hits a " + N(SasukeTuning.ChidoriBlast.Value) + "m area. Curse Mark increases only the fully charged blast to " + N(SasukeTuning.EmpoweredChidoriBlast.Value) + "m.");
			LanguageAPI.Add("SasukeSpecial_NAME", "Curse Mark: Sharingan");
			// CurseFireDamage and CurseFireRadius are multipliers printed with a × sign, so 1.3
			// and 1.4 read as "1.3×" and "1.4×". CurseDamage 0.35 reads as "+35%".
			LanguageAPI.Add("SasukeSpecial_DESC", "Empower yourself for " + N(SasukeTuning.CurseDuration.Value) + "s: +" + N(SasukeTuning.CurseDamage.Value * 100f) + "% damage and +" + N(SasukeTuning.CurseSpeed.Value * 100f) + "% movement speed. Fireball gains an additional " + N(SasukeTuning.CurseFireDamage.Value) + "× damage and " + N(SasukeTuning.CurseFireRadius.Value) + "× blast radius. Fully charged Chidori gains a " + N(SasukeTuning.EmpoweredChidoriBlast.Value) + "m purple blast. Does not stack.");
		}
	}
}
