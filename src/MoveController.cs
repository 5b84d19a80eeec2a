using UnityEngine;

public static class MoveController
{
    public static readonly int kSpeedID = Animator.StringToHash("Speed");
    public static readonly int kAngleID = Animator.StringToHash("Angle");

    /// <summary>
    /// Feeds the speed and the turn angle (degrees) into the animator, whose root motion then moves
    /// the body.
    /// </summary>
    public static void Move(Movable movable, Animator animator, float speed, float angle)
    {
        animator.SetFloat(kSpeedID, speed);
        animator.SetFloat(kAngleID, angle);
    }
}
