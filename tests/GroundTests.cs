using UnityEngine;
using Xunit;

public class GroundTests
{
    [Fact]
    public void AwakeBuildsTheGridOfCellsInsideTheCircle()
    {
        EngineLoop.Reset();
        var origin = new GameObject("GroundOrigin");
        var ground = new GameObject("GroundMesh").AddComponent<GroundMeshLogic>();
        ground.groundOriginMarker = origin.transform;
        EngineLoop.Load();

        Assert.Same(ground, GroundMeshLogic.instance);
        Assert.Equal(32, ground.groundMeshCells.Length);
        Assert.Null(ground.groundMeshCells[0][0]);
        Assert.NotNull(ground.groundMeshCells[0][16]);
        Assert.Equal(new Vector2(-7.75f, 0.25f), ground.groundMeshCells[0][16].cellCenter);
    }
}
