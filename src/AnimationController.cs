using UnityEngine;

public class AnimationController : MonoBehaviour
{
    private Animator anim;

    // Start is called before the first frame update
    void Start()
    {
        anim = GetComponent<Animator>();
    }

    // Update is called once per frame
    void Update()
    {
        // Only the first pressed key in W, S, A, D order is checked; each of them walks.
        if (UnityEngine.InputSystem.Keyboard.current.wKey.IsPressed())
        {
            anim.SetBool("isWalking", true);
        }
        else if (UnityEngine.InputSystem.Keyboard.current.sKey.IsPressed())
        {

            anim.SetBool("isWalking", true);
        }
        else if (UnityEngine.InputSystem.Keyboard.current.aKey.IsPressed())
        {

            anim.SetBool("isWalking", true);
        }
        else if (UnityEngine.InputSystem.Keyboard.current.dKey.IsPressed())
        {

            anim.SetBool("isWalking", true);
        }
        else {

            // With no movement key pressed the walk animation is always turned off.
            anim.SetBool("isWalking", false);
        }
        
    }
}
