/*
 * Runs a falling spike ball. While airborne, it destroys items and other spike balls it touches.
 * On its first ground contact it freezes, marks its cells as Full and starts a countdown of
 * sittingTime seconds before removing itself. Any player contact bounces the player, lowers their
 * power by an amount that grows with their current power, and switches them to Invulnerable.
 * DestroySpikeBall, called from the countdown or by another spike ball, frees the cells and
 * destroys the object after destroyDelay.
 */
using System.Collections;
using System.Collections.Generic;
using UnityEngine;

public class SpikeBallLogic : MonoBehaviour
{
    [SerializeField, Tooltip("The amount of knockback this object applies.")]
    private float knockbackForce = 20f;
    [SerializeField, Tooltip("The amount of time the spikeball should be sitting in place before it is removed.")]
    private float sittingTime = 4f;
    [SerializeField, Tooltip("The amount added of subtracted to the power gauge when hit.")]
    private int maxPowerChangeAmount = -3;
    [SerializeField, Tooltip("The delay between destroying the spike ball either after destroying it or hitting the player and emmediatly destroying the script after that.")]
    private float destroyDelay = 1f;
    [SerializeField, Tooltip("The target GameObject with the model to destroy.")]
    private GameObject model;

    [SerializeField, Tooltip("The particles that show up when this spike ball is destroyed.")]
    private ParticleSystem destroyParticles;

    public GameObject spriteMarker { private get; set; }
    /// <summary>
    /// False until the first ground contact; it gates the landing steps and the clearing of items
    /// and other spike balls.
    /// </summary>
    private bool hasLanded;
    /// <summary>
    /// Cells the ball sits in; on removal they lose their contained object and become Free, while
    /// the additional list only has its navState reset.
    /// </summary>
    public List<GroundMeshLogic.CellInformation> occupiedCells;
    public List<GroundMeshLogic.CellInformation> additionalOccupiedCells;


    /// <summary>
    /// Kept so DestroySpikeBall can cancel a pending countdown and removal does not run twice.
    /// </summary>
    private Coroutine removeCountdownCoroutine;

    private void Awake()
    {
        occupiedCells = new List<GroundMeshLogic.CellInformation>();
        additionalOccupiedCells = new List<GroundMeshLogic.CellInformation>();
    }

    private void OnCollisionEnter(Collision collision)
    {
        if (!hasLanded)
        {
            if (collision.gameObject.tag == GroundMeshLogic.groundTagString)
            {
                hasLanded = true;
                Destroy(spriteMarker);
                // Freezing the rigidbody pins the ball where it landed, so it stays inside the
                // cells it marked.
                GetComponent<Rigidbody>().constraints = RigidbodyConstraints.FreezeAll;
                foreach (var cell in occupiedCells) { cell.navState = GroundMeshLogic.CellState.Full; }
                foreach (var cell in additionalOccupiedCells) { cell.navState = GroundMeshLogic.CellState.Full; }
                removeCountdownCoroutine = StartCoroutine(StartRemoveCountdown());
            }
            else
            {
                SpikeBallLogic spikeBallComponent = collision.gameObject.GetComponent<SpikeBallLogic>();

                if (spikeBallComponent != null) { spikeBallComponent.DestroySpikeBall(true, true); }
            }
        }

        if (collision.gameObject.CompareTag(GameProgression.playerTagString))
        {
            PlayerActions collisionActions = collision.gameObject.GetComponent<PlayerActions>();
            Vector3 opposingDirection = collisionActions.mainRigidbody.position - transform.position;
            Vector3 horizontalDirection = new Vector3(opposingDirection.x, 0, opposingDirection.z).normalized;
            collisionActions.Bounce(horizontalDirection * knockbackForce);

            if (collisionActions.power > 0) {
                // The power range is split into |maxPowerChangeAmount|+1 bands, and the change is
                // the band index. With maxPower 10 and maxPowerChangeAmount -3, the step is 10/4 =
                // 2, so power 7 gives (7-1)/2 = 3 and a change of -3, while power 1 or 2 gives 0.
                int powerChangeStep = collisionActions.maxPower / (Mathf.Abs(maxPowerChangeAmount) + 1);
                int powerCategory = ((collisionActions.power - 1) / powerChangeStep);
                // A positive maxPowerChangeAmount would add power instead of taking it.
                if(maxPowerChangeAmount < 0) { powerCategory *= -1; }
                collisionActions.ChangePower(powerCategory);
            }
            collisionActions.SwitchState(PlayerActions.PlayerState.Invulnerable);
        }
    }
    private void OnTriggerEnter(Collider other)
    {
        if (!hasLanded)
        {
            ItemLogic itemComponent = other.gameObject.GetComponent<ItemLogic>();

            if (itemComponent != null) { itemComponent.DestroyItem(true, true); }
        }
    }

    public void DestroySpikeBall(bool updateList, bool playSound)
    {
        if (removeCountdownCoroutine != null) { StopCoroutine(removeCountdownCoroutine); }
        model.SetActive(false);
        GetComponent<Collider>().enabled = false;
        destroyParticles.Play();
        foreach(var cell in occupiedCells)
        {
            cell.containedObject = null;
            cell.navState = GroundMeshLogic.CellState.Free;
        }
        foreach(var cell in additionalOccupiedCells) { cell.navState = GroundMeshLogic.CellState.Free; }
        if (updateList) { GameProgression.instance.spikeBalls.Remove(transform); }
        StartCoroutine(DestroyAfterWait());
    }

    private IEnumerator DestroyAfterWait()
    {
        yield return new WaitForSeconds(destroyDelay);
        // The marker is only destroyed on landing, so a ball removed while still in the air clears
        // it here.
        if (spriteMarker != null) { Destroy(spriteMarker); }
        Destroy(gameObject);
    }

    private IEnumerator StartRemoveCountdown()
    {
        yield return new WaitForSeconds(sittingTime);
        DestroySpikeBall(true, true);
    }
}
