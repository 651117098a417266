using System;
using UnityEngine;
using Xunit;
using Difficulty = PlayerActions.Difficulty;

/// <summary>The shared setup: the arena scene from example/, seeded, driven as the host drives it.</summary>
static class Play
{
    public const Difficulty Easy = Difficulty.Easy, Medium = Difficulty.Medium, Hard = Difficulty.Hard;

    /// <summary>The lobby with that many gamepads joined and spawned.</summary>
    public static ArenaScene Lobby(int gamepads)
    {
        UnityEngine.Random.InitState(7);
        var scene = new ArenaScene();
        for (int i = 0; i < gamepads; i++) { scene.Join(); }
        EngineLoop.Step();
        return scene;
    }

    /// <summary>Walks the player to face that start bumper, then holds charge through the startup time.</summary>
    public static void Pick(ArenaScene scene, int device, Difficulty difficulty)
    {
        Vector3 way = (scene.bumpers[(int)difficulty].transform.position - scene.devices[device].transform.position).normalized;
        scene.Move(device, way.x, way.z);
        EngineLoop.Run(0.4f);
        scene.Move(device, 0f, 0f);
        EngineLoop.Run(0.5f);
        scene.Charge(device, true);
        EngineLoop.Run(2.3f);
        scene.Charge(device, false);
    }

    /// <summary>One gamepad for each pick; runs until the round is active (players still frozen).</summary>
    public static ArenaScene Round(params Difficulty[] picks)
    {
        ArenaScene scene = Lobby(picks.Length);
        for (int i = 0; i < picks.Length; i++) { Pick(scene, i, picks[i]); }
        RunUntil(() => scene.progression.currentState == GameProgression.GameState.Active, 3f);
        return scene;
    }

    /// <summary>Four gamepads and no bots, past the start delay.</summary>
    public static ArenaScene FourPlaying()
    {
        ArenaScene scene = Round(Medium, Medium, Medium, Medium);
        EngineLoop.Run(2.1f);
        return scene;
    }

    public static void RunUntil(Func<bool> condition, float seconds)
    {
        for (float waited = 0f; !condition(); waited += EngineLoop.stepLength)
        {
            Assert.True(waited < seconds, "condition not met in time");
            EngineLoop.Step();
        }
    }

    public static PlayerActions Player(this ArenaScene scene, int index) => scene.playerManager.players[index];

    /// <summary>Puts an object where physics would have carried it.</summary>
    public static void Place(Component component, float x, float z) => component.transform.position = new Vector3(x, 0f, z);

    /// <summary>Reads a private field or property, as the inspector shows it.</summary>
    public static T Get<T>(object target, string name)
    {
        var property = target.GetType().GetProperty(name, System.Reflection.BindingFlags.Instance | System.Reflection.BindingFlags.Public | System.Reflection.BindingFlags.NonPublic);
        return property != null ? (T)property.GetValue(target) : ArenaScene.Get<T>(target, name);
    }
}
