/*
 * Records once where the hand bone sits on the weapon, then bends a two-bone arm on each ApplyGrip
 * call so the hand returns to that spot and turn. CaptureHoverGrip must run first: it finds the
 * bones by name and stores the hand pose in weapon space. ApplyGrip solves shoulder, elbow and
 * hand as a triangle, rotates the upper arm, then the forearm, then the hand, and exposes the
 * distance error before and after.
 */
using UnityEngine;

public class DannySupportHandGrip : MonoBehaviour
{
    Transform upperArm;
    Transform forearm;
    Transform hand;
    Transform weapon;

    Vector3 gripPosition;
    Quaternion gripRotation;
    Vector3 fallbackBend;
    bool calibrated;

    public float ErrorBeforeCorrection { get; private set; }
    public float PositionError { get; private set; }
    public bool Reachable { get; private set; }
    public Vector3 DesiredPosition { get; private set; }

    public void CaptureHoverGrip()
    {
        foreach (Transform child in GetComponentsInChildren<Transform>())
        {
            if (child.name == "arm_upper_L") upperArm = child;
            else if (child.name == "arm_lower_L") forearm = child;
            else if (child.name == "hand_L") hand = child;
            else if (child.name == "weapon") weapon = child;
        }
        // If any bone is missing, ApplyGrip does nothing; with duplicate names, the last match
        // wins.
        calibrated = upperArm && forearm && hand && weapon;
        if (!calibrated) return;

        gripPosition = weapon.InverseTransformPoint(hand.position);
        gripRotation = Quaternion.Inverse(weapon.rotation) * hand.rotation;
        // Kept in the parent's space so the backup bend direction follows the body when the elbow
        // later lies on the shoulder-target line.
        fallbackBend = upperArm.parent.InverseTransformDirection(forearm.position - upperArm.position);
    }

    public void ApplyGrip()
    {
        if (!calibrated) return;

        DesiredPosition = weapon.TransformPoint(gripPosition);
        ErrorBeforeCorrection = Vector3.Distance(hand.position, DesiredPosition);

        Vector3 shoulder = upperArm.position;
        float upperLength = Vector3.Distance(shoulder, forearm.position);
        float lowerLength = Vector3.Distance(forearm.position, hand.position);
        Vector3 targetOffset = DesiredPosition - shoulder;
        float rawDistance = targetOffset.magnitude;

        // Zero lengths would divide by zero below.
        if (upperLength < 0.00001f || lowerLength < 0.00001f || rawDistance < 0.00001f) return;

        targetOffset /= rawDistance;
        // Clamping keeps the triangle solvable; Reachable reports whether clamping was needed.
        float minReach = Mathf.Abs(upperLength - lowerLength) + 0.00001f;
        float maxReach = upperLength + lowerLength - 0.00001f;
        float distance = Mathf.Clamp(rawDistance, minReach, maxReach);
        Reachable = rawDistance >= minReach && rawDistance <= maxReach;

        // Keeps the elbow bending in its current plane, with fixed axes as later backups.
        Vector3 bend = Vector3.ProjectOnPlane(forearm.position - shoulder, targetOffset);
        if (bend.sqrMagnitude < 0.000001f)
            bend = Vector3.ProjectOnPlane(upperArm.parent.TransformDirection(fallbackBend), targetOffset);
        if (bend.sqrMagnitude < 0.000001f)
            bend = Vector3.Cross(targetOffset, Vector3.up);
        if (bend.sqrMagnitude < 0.000001f)
            bend = Vector3.Cross(targetOffset, Vector3.right);
        bend.Normalize();

        // Law of cosines: upper 3, lower 4, distance 5 gives elbowX 1.8 and height 2.4.
        float elbowX = (upperLength * upperLength - lowerLength * lowerLength + distance * distance) / (2f * distance);
        float elbowHeight = Mathf.Sqrt(Mathf.Max(0f, upperLength * upperLength - elbowX * elbowX));
        Vector3 currentElbow = shoulder + targetOffset * elbowX + bend * elbowHeight;
        // The upper arm turns first because this moves the forearm position used next.
        upperArm.rotation = Quaternion.FromToRotation(forearm.position - shoulder, currentElbow - shoulder) * upperArm.rotation;

        Vector3 currentHand = shoulder + targetOffset * distance;
        forearm.rotation = Quaternion.FromToRotation(hand.position - forearm.position, currentHand - forearm.position) * forearm.rotation;
        // Setting rotation last leaves the solved position unchanged.
        hand.rotation = weapon.rotation * gripRotation;
        PositionError = Vector3.Distance(hand.position, DesiredPosition);
    }
}
