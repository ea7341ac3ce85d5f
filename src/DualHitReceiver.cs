/*
 * Sits on the player's animator GameObject and turns the swing's hit event into the strikes of a
 * pair attack: the right hand, then the left, each through CombatPatches.Dispatch, since the
 * driver's own OnAttackTrigger strikes nothing.
 */
using UnityEngine;

namespace DualWieldCore
{
    internal sealed class DualHitReceiver : MonoBehaviour
    {
        private Player player;

        /// <summary>
        /// The controller this receiver was installed for; PairedAnimation installs again when the
        /// animator's controller changes.
        /// </summary>
        internal RuntimeAnimatorController Controller { get; private set; }

        internal void Install(Player owner, Animator animator)
        {
            player = owner;
            Controller = animator.runtimeAnimatorController;
        }

        /// <summary>
        /// The animation event; Dispatch refuses any attack that is not a live pair driver.
        /// </summary>
        private void OnAttackTrigger()
        {
            Attack attack = player ? GameAccess.CurrentAttack(player) : null;
            if (attack == null) return;
            CombatPatches.Dispatch(attack, 0);
            CombatPatches.Dispatch(attack, 1);
        }
    }
}
