/*
 * A rideable seat for flying mounts that changes the rider's animation, mount permission and
 * render transform. A non-controllable seat on the FaceAP attachment point plays an additive lying
 * animation instead of the default. Any other seat also needs FSWildsBehavior.CanRideCompanion to
 * allow the rider. On the client, while a bank-left or bank-right animation runs, the rider is
 * tilted to follow the attachment point's roll.
 */
using LorriVel.Commands;
using Vintagestory.API.Client;
using Vintagestory.API.Common;
using Vintagestory.API.MathTools;
using Vintagestory.GameContent;

namespace LorriVel.Flight;

public class FlightRideableSeat : EntityRideableSeat
{
    /// <summary>
    /// Reused on every RenderTransform read, so each read overwrites the matrix returned by the
    /// previous one.
    /// </summary>
    private readonly Matrixf bankTransform = new();

    private readonly AnimationMetaData carryAnimation = new AnimationMetaData()
    {
        Code = "fsw-griffon-carried",
        Animation = "lie",
        Weight = 10,
        BlendMode = EnumAnimationBlendMode.Add,
        SupressDefaultAnimation = true
    }.Init();

    public FlightRideableSeat(IMountable mountable, string seatId, SeatConfig config) : base(mountable, seatId, config)
    {
    }

    public override AnimationMetaData SuggestedAnimation
    {
        get
        {
            if (!Config.Controllable && Config.APName == "FaceAP") return carryAnimation;
            return base.SuggestedAnimation;
        }
    }

    public override bool CanMount(EntityAgent rider)
    {
        if (Config.APName != "FaceAP" && !FSWildsBehavior.CanRideCompanion(Entity, rider)) return false;
        return base.CanMount(rider);
    }

    public override Matrixf RenderTransform
    {
        get
        {
            var fallback = base.RenderTransform;
            // Server side, empty seats and seats with a fixed MountOffset keep the base transform
            // unchanged.
            if (Entity.World.Side != EnumAppSide.Client || Passenger == null ||
                Config.MountOffset != null) return fallback;

            var animator = Entity.AnimManager?.Animator;
            if (animator == null || (!IsBankRunning(animator, "flightbankleft") &&
                !IsBankRunning(animator, "flightbankright"))) return fallback;
            var point = animator.GetAttachmentPointPose(Config.APName);
            // A missing attachment point pose falls back to the untilted transform rather than
            // failing.
            if (point == null) return fallback;

            var data = point.AnimModelMatrix;
            // Roll angle recovered from the attachment point's animated model matrix.
            var bankAngle = (float)System.Math.Atan2(data[6], data[5]);
            var yaw = Entity.Pos.Yaw + GameMath.PIHALF;
            var offset = Config.RiderOffset;
            var offsetX = offset?.X ?? 0;
            var offsetY = offset?.Y ?? 0;
            var offsetZ = offset?.Z ?? 0;

            // Turns into the entity's facing, moves the pivot to the rider offset, applies the
            // roll there, undoes both steps, then combines with the base transform.
            return bankTransform
                .Identity()
                .RotateY(yaw)
                .Translate(-offsetX, -offsetY, -offsetZ)
                .RotateX(bankAngle)
                .Translate(offsetX, offsetY, offsetZ)
                .RotateY(-yaw)
                .Mul(fallback);
        }
    }

    private static bool IsBankRunning(IAnimator animator, string animation)
    {
        return animator.GetAnimationState(animation)?.Running == true;
    }
}
