// Stand-in for the host game's InputBankTest: the body's buttons, move vector and aim, written by the player controller or the AI and read by states and skills.
using System;
using RoR2;
using UnityEngine;

public class InputBankTest : MonoBehaviour
{
    public struct ButtonState
    {
        public bool down;
        public bool wasDown;
        public bool hasPressBeenClaimed;

        public bool justPressed => down && !wasDown;

        public void PushState(bool newState)
        {
            hasPressBeenClaimed &= newState;
            wasDown = down;
            down = newState;
        }
    }

    [NonSerialized] public ButtonState skill1;
    [NonSerialized] public ButtonState skill2;
    [NonSerialized] public ButtonState skill3;
    [NonSerialized] public ButtonState skill4;
    [NonSerialized] public ButtonState interact;
    [NonSerialized] public ButtonState jump;
    [NonSerialized] public ButtonState sprint;
    [NonSerialized] public ButtonState activateEquipment;
    [NonSerialized] public ButtonState ping;
    [NonSerialized] public Vector3 moveVector;
    [NonSerialized] public int emoteRequest = -1;
    [NonSerialized] public float lookPitch;
    [NonSerialized] public float lookYaw;
    [NonSerialized] public bool rawMoveUp;
    [NonSerialized] public bool rawMoveDown;
    [NonSerialized] public bool rawMoveLeft;
    [NonSerialized] public bool rawMoveRight;
    [NonSerialized] public Vector2 rawMoveData;
    Vector3 _aimDirection = Vector3.forward;
    CharacterBody cachedBody;

    CharacterBody body
    {
        get { if (!cachedBody) cachedBody = GetComponent<CharacterBody>(); return cachedBody; }
    }

    public Vector3 aimDirection
    {
        get => _aimDirection;
        set => _aimDirection = value.sqrMagnitude > 0f ? value.normalized : Vector3.forward;
    }

    public Vector3 aimOrigin
    {
        get => body ? body.aimOrigin : transform.position;
    }

    void Awake()
    {
        cachedBody = GetComponent<CharacterBody>();
        _aimDirection = transform.forward;
    }

    public Ray GetAimRay() => new Ray(aimOrigin, aimDirection);
}
