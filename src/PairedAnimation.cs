/*
 * Attaches or reinstalls a DualHitReceiver on the player's animator. It skips the work when the
 * existing receiver is already bound to the current controller, so a controller change triggers a
 * reinstall.
 */
using UnityEngine;

namespace DualWieldCore
{
    internal static class PairedAnimation
    {
        internal static void Ensure(Player player)
        {
            Animator animator = player.GetComponentInChildren<Animator>();
            DualHitReceiver existing = animator.GetComponent<DualHitReceiver>();
            if (existing && ReferenceEquals(existing.Controller, animator.runtimeAnimatorController)) return;

            DualHitReceiver receiver = existing ? existing : animator.gameObject.AddComponent<DualHitReceiver>();
            receiver.Install(player, animator);
        }
    }
}
