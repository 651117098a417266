/*
 * Checks that each of the W, A, S and D keys, held for one step, sets the figure animator's
 * walking flag, and that releasing the key clears the flag on the next step.
 */
using UnityEngine;
using UnityEngine.InputSystem;
using Xunit;

public class KeyboardFigureTests
{
    [Fact]
    public void HoldingAMovementKeyWalksTheFigureAndNoKeyStopsIt()
    {
        ArenaScene scene = Play.Lobby(0);
        foreach (KeyControl key in new[] { Keyboard.current.wKey, Keyboard.current.aKey, Keyboard.current.sKey, Keyboard.current.dKey })
        {
            key.isPressed = true;
            EngineLoop.Step();
            Assert.True(scene.figureAnimator.GetBool("isWalking"));
            key.isPressed = false;
            EngineLoop.Step();
            Assert.False(scene.figureAnimator.GetBool("isWalking"));
        }
    }
}
