/*
 * Converts an animator's parameters to and from a SyncPacket. ReadFromAnimator runs on the sending
 * side: it packs sixteen bool parameters into one bit mask and copies the int and float
 * parameters. ApplyToAnimator runs on the receiving side and writes the same values back onto
 * another animator under the same parameter names. Each bit constant is paired with a fixed
 * parameter-name string in both methods, so adding a flag needs the constant plus a matching line
 * in each method.
 */
using System;

namespace RF4MultiplayerMod
{
    /// <summary>
    /// Animator bool flags packed in SyncPacket.animBits.
    /// </summary>
    internal static class AnimBit
    {
        /// <summary>
        /// Each constant owns a distinct bit of the int sent as SyncPacket.AnimBools, so flags
        /// combine with OR: ItemInHands together with Casting gives 1 | 32 = 33.
        /// </summary>
        public const int ItemInHands = 1 << 0;
        public const int RodReady = 1 << 1;
        public const int PrepareThrow = 1 << 2;
        public const int StartThrow = 1 << 3;
        public const int LureThrown = 1 << 4;
        public const int Casting = 1 << 5;
        public const int Telestick = 1 << 6;
        public const int TelestickPull = 1 << 7;
        public const int LeftHand = 1 << 8;
        public const int Boat = 1 << 9;
        public const int Shteker = 1 << 10;
        public const int UseRodPod = 1 << 11;
        public const int PodsakAction = 1 << 12;
        public const int ChangeItem = 1 << 13;
        public const int StretchMax = 1 << 14;
        public const int BoxingMode = 1 << 15;
        public const int Flashlight = 1 << 16;
        public const int HoldingFish = 1 << 17;
        public const int PlacedRod = 1 << 18;
        public const int RodInLeftHand = 1 << 19;

        /// <summary>
        /// Fills pkt in place. If the animator handle is not alive, it returns before touching pkt,
        /// so HasAnim and every animation field keep whatever they held before. extraRodDetected is
        /// copied straight into RodVisible at the end.
        /// </summary>
        public static void ReadFromAnimator(IntPtr anim, SyncPacket pkt, bool extraRodDetected)
        {
            if (!UnityBridge.IsAlive(anim)) return;
            // Starts from zero so that every flag the animator does not report as true is sent as
            // cleared, rather than carried over from an earlier packet.
            int b = 0;
            if (UnityBridge.AnimatorGetBool(anim, "item_in_hands")) b |= ItemInHands;
            if (UnityBridge.AnimatorGetBool(anim, "rod_ready")) b |= RodReady;
            if (UnityBridge.AnimatorGetBool(anim, "prepareThrow")) b |= PrepareThrow;
            if (UnityBridge.AnimatorGetBool(anim, "startThrow")) b |= StartThrow;
            if (UnityBridge.AnimatorGetBool(anim, "lureThrown")) b |= LureThrown;
            if (UnityBridge.AnimatorGetBool(anim, "casting")) b |= Casting;
            if (UnityBridge.AnimatorGetBool(anim, "telestick")) b |= Telestick;
            if (UnityBridge.AnimatorGetBool(anim, "telestick_pull")) b |= TelestickPull;
            if (UnityBridge.AnimatorGetBool(anim, "leftHand")) b |= LeftHand;
            if (UnityBridge.AnimatorGetBool(anim, "boat")) b |= Boat;
            if (UnityBridge.AnimatorGetBool(anim, "shteker")) b |= Shteker;
            if (UnityBridge.AnimatorGetBool(anim, "use_rod_pod")) b |= UseRodPod;
            if (UnityBridge.AnimatorGetBool(anim, "podsak_action")) b |= PodsakAction;
            if (UnityBridge.AnimatorGetBool(anim, "change_item")) b |= ChangeItem;
            if (UnityBridge.AnimatorGetBool(anim, "stretch_max")) b |= StretchMax;
            if (UnityBridge.AnimatorGetBool(anim, "boxing_mode")) b |= BoxingMode;
            // HasAnim is set only after the liveness check has passed, which marks AnimBools and
            // the values below as read from a live animator.
            pkt.HasAnim = true;
            pkt.AnimBools = b;
            pkt.ItemType = UnityBridge.AnimatorGetInt(anim, "item_type");
            pkt.BoatPose = UnityBridge.AnimatorGetInt(anim, "boat_pose");
            pkt.ThrowMode = UnityBridge.AnimatorGetInt(anim, "throw_mode");
            pkt.MoveSpeed = UnityBridge.AnimatorGetFloat(anim, "moveSpeed");
            pkt.InputFwd = UnityBridge.AnimatorGetFloat(anim, "input_fwd");
            pkt.InputRight = UnityBridge.AnimatorGetFloat(anim, "input_right");
            pkt.SpinOrTele = UnityBridge.AnimatorGetFloat(anim, "spin_or_tele");
            pkt.SitOrStand = UnityBridge.AnimatorGetFloat(anim, "sitOrStand");
            pkt.FishingFinal = UnityBridge.AnimatorGetFloat(anim, "fishing_final");
            pkt.ThrowSpeedMult = UnityBridge.AnimatorGetFloat(anim, "throw_speed_mult");
            pkt.ItemPower = UnityBridge.AnimatorGetFloat(anim, "item_action_power");
            pkt.RodVisible = extraRodDetected;
        }

        /// <summary>
        /// Mirror of ReadFromAnimator. Every bool is written, whether true or false, so a flag the
        /// sender cleared is also cleared on this animator.
        /// </summary>
        public static void ApplyToAnimator(IntPtr anim, SyncPacket pkt)
        {
            if (!UnityBridge.IsAlive(anim)) return;
            int b = pkt.AnimBools;
            UnityBridge.AnimatorSetBool(anim, "item_in_hands", (b & ItemInHands) != 0);
            UnityBridge.AnimatorSetBool(anim, "rod_ready", (b & RodReady) != 0);
            UnityBridge.AnimatorSetBool(anim, "prepareThrow", (b & PrepareThrow) != 0);
            UnityBridge.AnimatorSetBool(anim, "startThrow", (b & StartThrow) != 0);
            UnityBridge.AnimatorSetBool(anim, "lureThrown", (b & LureThrown) != 0);
            UnityBridge.AnimatorSetBool(anim, "casting", (b & Casting) != 0);
            UnityBridge.AnimatorSetBool(anim, "telestick", (b & Telestick) != 0);
            UnityBridge.AnimatorSetBool(anim, "telestick_pull", (b & TelestickPull) != 0);
            UnityBridge.AnimatorSetBool(anim, "leftHand", (b & LeftHand) != 0);
            UnityBridge.AnimatorSetBool(anim, "boat", (b & Boat) != 0);
            UnityBridge.AnimatorSetBool(anim, "shteker", (b & Shteker) != 0);
            UnityBridge.AnimatorSetBool(anim, "use_rod_pod", (b & UseRodPod) != 0);
            UnityBridge.AnimatorSetBool(anim, "podsak_action", (b & PodsakAction) != 0);
            UnityBridge.AnimatorSetBool(anim, "change_item", (b & ChangeItem) != 0);
            UnityBridge.AnimatorSetBool(anim, "stretch_max", (b & StretchMax) != 0);
            UnityBridge.AnimatorSetBool(anim, "boxing_mode", (b & BoxingMode) != 0);
            UnityBridge.AnimatorSetInt(anim, "item_type", pkt.ItemType);
            UnityBridge.AnimatorSetInt(anim, "boat_pose", pkt.BoatPose);
            UnityBridge.AnimatorSetInt(anim, "throw_mode", pkt.ThrowMode);
            UnityBridge.AnimatorSetFloat(anim, "spin_or_tele", pkt.SpinOrTele);
            UnityBridge.AnimatorSetFloat(anim, "sitOrStand", pkt.SitOrStand);
            UnityBridge.AnimatorSetFloat(anim, "fishing_final", pkt.FishingFinal);
            // Values at or below 0.01 are replaced by 1. A packet without the tsm key deserializes
            // to 0 and is applied as 1, while 1.5 passes through unchanged.
            UnityBridge.AnimatorSetFloat(anim, "throw_speed_mult", pkt.ThrowSpeedMult > 0.01f ? pkt.ThrowSpeedMult : 1f);
            UnityBridge.AnimatorSetFloat(anim, "item_action_power", pkt.ItemPower);
        }
    }
}
