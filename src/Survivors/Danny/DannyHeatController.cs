/*
 * Tracks jetpack heat as a state machine the caller steps each frame. Flying adds 14 heat per
 * second up to 100. Otherwise heat cools at 28 per second on the ground or 12 in the air, except
 * while diving or during an overheat countdown. Reaching capacity starts a 2 s countdown that ends
 * by setting DiveRequested, which the caller answers with BeginDive and then EndDive. After the
 * dive, Cooling blocks flight and added heat until heat reaches zero. Vent removes heat from
 * outside and cancels a pending overheat once heat drops below capacity.
 */
using System;

namespace EvriNia.Survivors.Danny
{
    public sealed class DannyHeatController
    {
        public const float Capacity = 100f;
        public const float WarningThreshold = 70f;
        public const float FlightHeatPerSecond = 14f;
        public const float GroundCoolingPerSecond = 28f;
        public const float AirCoolingPerSecond = 12f;
        public const float OverheatDelay = 2f;

        public float Heat { get; private set; }
        /// <summary>
        /// -1 means no countdown is running; 0 or more means it is counting down.
        /// </summary>
        public float OverheatRemaining { get; private set; } = -1f;
        public bool Flying { get; private set; }
        public bool Diving { get; private set; }
        public bool Cooling { get; private set; }
        public bool DiveRequested { get; private set; }
        public bool Warning => Heat >= WarningThreshold;

        public void Step(float dt, bool flightHeld, bool grounded, bool alive)
        {
            if (dt <= 0f) return;
            if (!alive) { Reset(); return; }
            // Flight is refused while cooling, diving or waiting for a requested dive, even if the
            // button is held.
            Flying = flightHeld && !Cooling && !Diving && !DiveRequested;
            if (Flying) Heat = Math.Min(Capacity, Heat + FlightHeatPerSecond * dt);
            else if (!Diving && OverheatRemaining < 0f)
                Heat = Math.Max(0f, Heat - (grounded ? GroundCoolingPerSecond : AirCoolingPerSecond) * dt);
            // Starting from 0, continuous flight reaches 100 after about 7.1 s, and the dive
            // request comes 2 s later.
            if (!Cooling && !Diving && Heat >= Capacity && OverheatRemaining < 0f)
                OverheatRemaining = OverheatDelay;
            // The countdown is frozen while diving or cooling.
            if (OverheatRemaining >= 0f && !Diving && !Cooling)
            {
                OverheatRemaining = Math.Max(0f, OverheatRemaining - dt);
                if (OverheatRemaining <= 0f)
                {
                    DiveRequested = true;
                    Flying = false;
                }
            }
            if (Cooling && Heat <= 0f) Cooling = false;
        }
        public void BeginDive()
        {
            Diving = true;
            Flying = false;
            DiveRequested = false;
            OverheatRemaining = -1f;
        }
        public void EndDive()
        {
            Diving = false;
            Cooling = true;
            // Heat is set to at least 45 when the dive ends, so the grounded cooling lockout lasts
            // at least 45 / 28 ≈ 1.6 s.
            Heat = Math.Max(Heat, 45f);
            OverheatRemaining = -1f;
        }
        public void AddHeat(float value)
        {
            // Negative amounts are ignored, and no heat is added while cooling.
            if (!Cooling) Heat = Math.Min(Capacity, Heat + Math.Max(0f, value));
        }
        public void Vent(float amount)
        {
            // Venting is ignored while diving, as are amounts of zero or less.
            if (Diving || amount <= 0f) return;
            Heat = Math.Max(0f, Heat - amount);
            if (Heat < Capacity)
            {
                OverheatRemaining = -1f;
                DiveRequested = false;
            }
            if (Heat <= 0f) Cooling = false;
        }
        public void Reset()
        {
            Heat = 0f;
            Flying = false;
            Diving = false;
            Cooling = false;
            DiveRequested = false;
            OverheatRemaining = -1f;
        }
    }
}
