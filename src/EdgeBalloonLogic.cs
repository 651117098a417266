/*
 * Runs a balloon on the level edge that knocks the player back and pops on contact. Awake fixes
 * its look and sounds once through random picks, and OnCollisionEnter bounces the player and pops
 * it. DestroyBaloon either destroys the object after a delay or keeps it and records it in
 * GameProgression's popped list. ReinflateBaloon brings a kept balloon back at zero scale, and
 * FixedUpdate then grows it to the scale it had in Awake.
 */
using System.Collections;
using System.Collections.Generic;
using UnityEngine;

public class EdgeBalloonLogic : MonoBehaviour
{
    [SerializeField, Tooltip("The time it takes for the balloon to inflate.")]
    private float growTime = 0.5f;
    [SerializeField, Tooltip("The amount of knockback this object applies.")]
    private float knockbackForce = 20f;
    [SerializeField, Tooltip("The delay between destroying the balloon upon collision and destroying the script after that.")]
    private float destroyDelay = 1f;

    [SerializeField, Tooltip("The target GameObject with the model to destroy.")]
    public GameObject model;

    [SerializeField, Tooltip("The possible materials that this balloon can be.")]
    private Material[] possibleMaterials;
    [SerializeField, Tooltip("The possible colours of the particles shown when destroying this balloon.")]
    private Color[] possibleParticleColours;
    [SerializeField, Tooltip("The particle system that shows the colour.")]
    private ParticleSystem destroyParticles;

    [SerializeField, Tooltip("The pitch that the sound of the balloon is inflating can start at.")]
    private float minInflatePitch = 0.8f;
    [SerializeField, Tooltip("The pitch that the sound of the balloon is inflating can end at.")]
    private float maxInflatePitch = 1.2f;
    [SerializeField, Tooltip("The audio source component that plays the sound of the balloon inflating.")]
    private AudioSource inflateAudioSource;
    [SerializeField, Tooltip("The pitch that the sound of the balloon popping can start at.")]
    private float minPopPitch = 0.8f;
    [SerializeField, Tooltip("The pitch that the sound of the balloon popping can end at.")]
    private float maxPopPitch = 1.2f;
    [SerializeField, Tooltip("The audio source component that plays the sound of the balloon popping.")]
    private AudioSource popAudioSource;

    [SerializeField, Tooltip("The possible inflate sounds that this balloon will play.")]
    private AudioClip[] possibleInflateSounds;
    [SerializeField, Tooltip("The possible pop sounds that this balloon will play.")]
    private AudioClip[] possiblePopSounds;

    /// <summary>
    /// Scale captured in Awake; growth multiplies this vector, so changing the transform's scale
    /// later does not change the inflated size.
    /// </summary>
    private Vector3 fullSize;
    /// <summary>
    /// Fraction of fullSize reached so far; starting at 1 means no growth runs until
    /// ReinflateBaloon resets it to 0.
    /// </summary>
    private float growProgress = 1f;

    private void Awake()
    {
        fullSize = transform.localScale;

        if(possibleMaterials.Length != possibleParticleColours.Length) { Debug.Log("<color=#FFAA00FF>Amount of possible materials doesn't match amount of possible particle colours.</color>"); }
        // One index picks both the material and, below, the particle colour, so the two arrays
        // pair up by position; a length mismatch is only logged.
        int chosenMaterialInt = Random.Range(0, possibleMaterials.Length);
        model.GetComponent<Renderer>().material = possibleMaterials[chosenMaterialInt];
        
        ParticleSystem.MainModule main = destroyParticles.main;
        main.startColor = possibleParticleColours[chosenMaterialInt];

        inflateAudioSource.clip = possibleInflateSounds[Random.Range(0, possibleInflateSounds.Length)];
        popAudioSource.clip = possiblePopSounds[Random.Range(0, possiblePopSounds.Length)];

        // The float overload of Random.Range includes both ends, so the pitch can land anywhere
        // from the min value to the max value.
        inflateAudioSource.pitch = Random.Range(minInflatePitch, maxInflatePitch);
        popAudioSource.pitch = Random.Range(minPopPitch, maxPopPitch);
    }

    private void FixedUpdate()
    {
        if(growProgress < 1)
        {
            // Inside FixedUpdate, Time.deltaTime reads as the fixed step. With growTime 0.5 and a
            // 0.02 s step, each call adds 0.04, so full size is reached after 25 steps, and the
            // clamp keeps the last step from overshooting 1.
            growProgress = Mathf.Clamp(growProgress + Time.deltaTime / growTime, 0, 1);
            transform.localScale = fullSize * growProgress;
        }
    }

    private void OnCollisionEnter(Collision collision)
    {
        if (collision.gameObject.CompareTag(GameProgression.playerTagString))
        {
            PlayerActions collisionActions = collision.gameObject.GetComponent<PlayerActions>();
            Vector3 opposingDirection = collisionActions.mainRigidbody.position - transform.position;
            // Height is dropped so the push is flat; a player straight above gives a zero vector
            // and so no push.
            Vector3 horizontalDirection = new Vector3(opposingDirection.x, 0, opposingDirection.z).normalized;
            collisionActions.Bounce(horizontalDirection * knockbackForce);
            // keepAlive is true, so the popped balloon stays in the scene and can be reinflated
            // later.
            DestroyBaloon(true, true, true);
        }
    }

    public void DestroyBaloon(bool keepAlive, bool playSound, bool playParticles)
    {
        if (playSound) { popAudioSource.Play(); }
        if (playParticles) { destroyParticles.Play(); }
        model.SetActive(false);
        GetComponent<Collider>().enabled = false;
        transform.localScale = Vector3.zero;

        // With keepAlive false, the object is destroyed after destroyDelay, which leaves time for
        // the pop sound and particles. Otherwise it stays in the scene and is added to the popped
        // list.
        if (!keepAlive){
            StartCoroutine(DestroyAfterWait());
        }
        else
        {
            GameProgression.instance.poppedEdgeBalloons.Add(this);
        }
    }

    private IEnumerator DestroyAfterWait()
    {
        yield return new WaitForSeconds(destroyDelay);
        Destroy(gameObject);
    }

    public void ReinflateBaloon(bool playSound)
    {
        // The collider is back on at once, while the scale grows from zero over growTime.
        model.SetActive(true);
        transform.localScale = Vector3.zero;
        GetComponent<Collider>().enabled = true;
        growProgress = 0;
        if (playSound) { inflateAudioSource.Play(); }
    }
}
