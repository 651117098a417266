using UnityEngine;

//This class will be used by environmental elements to cause players to die
public class DeathZone : MonoBehaviour
{
    #region MonoBehaviour Methods
    private void OnTriggerEnter(Collider otherCollider)
    {
        // Only objects tagged as players are affected; the player needs a PlayerActions component.
        if (otherCollider.gameObject.CompareTag(GameProgression.playerTagString))
        {
            var playerActions = otherCollider.gameObject.GetComponent<PlayerActions>();
            // A player already dead is not switched again.
            if(playerActions.currentState != PlayerActions.PlayerState.Dead)
            playerActions.SwitchState(PlayerActions.PlayerState.Dead);
        }
    }
    #endregion
}
