/*
 * Pushes a player back horizontally on contact. When the player hits it during ChargeExecution, it
 * also sets the difficulty, asks GameProgression to check whether the game can start, and plays
 * the charge sound.
 */
using UnityEngine;

public class StartBumper : MonoBehaviour //bumps any character back when spinning to the start
{
    [SerializeField, Tooltip("The amount of knockback this object applies.")]
    private float knockbackForce = 20f;
    [SerializeField, Tooltip("The target difficulty to set on collision when the player is using charge execution.")]
    private PlayerActions.Difficulty appliedDifficulty = PlayerActions.Difficulty.Medium;

    [SerializeField, Tooltip("The AudioSource component of the start bumper that plays when starting the game.")]
    private AudioSource chargeAudioSource;

    private void OnCollisionEnter(Collision collision)
    {
        if (collision.gameObject.CompareTag(GameProgression.playerTagString))
        {
            PlayerActions collisionActions = collision.gameObject.GetComponent<PlayerActions>();
            Vector3 opposingDirection = collisionActions.mainRigidbody.position - transform.position;
            Vector3 horizontalDirection = new Vector3(opposingDirection.x, 0, opposingDirection.z).normalized;
            collisionActions.Bounce(horizontalDirection * knockbackForce);

            // Only a charging player starts the game; the bounce above applies in any player
            // state.
            if (collisionActions.currentState == PlayerActions.PlayerState.ChargeExecution)
            {
                // Set before CheckStartConditions runs, so any difficulty read there is already
                // the new one.
                collisionActions.SetDifficulty(appliedDifficulty, true);
                GameProgression.instance.CheckStartConditions();
                chargeAudioSource.Play();
            }
        }
    }
}
