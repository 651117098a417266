/*
 * Handles a pickup that sits in a ground cell. When the player touches it, the player's power
 * changes and the item is collected; other code can remove it through DestroyItem. Both paths hide
 * the model, turn off the collider, play particles, clear the cell and destroy the object after
 * destroyDelay.
 */
using System.Collections;
using UnityEngine; 

public class ItemLogic : MonoBehaviour
{
    [SerializeField, Tooltip("The amount added of subtracted to the power gauge when collected.")]
    private int powerChangeAmount = 1;
    [SerializeField, Tooltip("The delay between destroying the item either after destroying it or collecting it and destroying the script after that.")]
    private float destroyDelay = 1f;
    [SerializeField, Tooltip("The target GameObject with the model to destroy.")]
    private GameObject model;

    [SerializeField, Tooltip("The particles that show up when collecting this item.")]
    private ParticleSystem collectParticles;
    [SerializeField, Tooltip("The particles that show up when this item is destroyed.")]
    private ParticleSystem destroyParticles;

    /// <summary>
    /// Both removal paths write to this cell, so it must be assigned before either one runs.
    /// </summary>
    public GroundMeshLogic.CellInformation occupiedCell { private get; set; }

    private void OnTriggerEnter(Collider other)
    {
        if (other.gameObject.tag == GameProgression.playerTagString)
        {
            other.gameObject.GetComponent<PlayerActions>().ChangePower(powerChangeAmount);
            CollectItem(other.GetComponent<PlayerActions>());
        }
    }

    public void DestroyItem(bool removeFromList, bool playSound)
    {
        model.SetActive(false);
        GetComponent<Collider>().enabled = false;
        destroyParticles.Play();
        occupiedCell.containedObject = null;
        // With removeFromList false, the transform stays in GameProgression's items list.
        if (removeFromList) { GameProgression.instance.items.Remove(transform); }
        StartCoroutine(DestroyAfterWait());
    }
    public void CollectItem(PlayerActions collector)
    {
        model.SetActive(false);
        GetComponent<Collider>().enabled = false;
        collectParticles.Play();
        occupiedCell.containedObject = null;
        GameProgression.instance.items.Remove(transform);
        StartCoroutine(DestroyAfterWait());
    }

    /// <summary>
    /// The wait gives the particles time to play before the object is destroyed.
    /// </summary>
    private IEnumerator DestroyAfterWait()
    {
        yield return new WaitForSeconds(destroyDelay);
        Destroy(gameObject);
    }
}
