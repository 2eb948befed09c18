/*
 * Creates object pools for the room and level row prefabs at start and spawns a row from the pool
 * matching a view id; any other id yields null.
 */
using UnityEngine;

public sealed class RoomsNodeViewBuilder : NodeViewBuilder
{
    [SerializeField]
    private RoomNodeView roomPrefab;
    [SerializeField]
    private LevelNodeView levelPrefab;

    public const int RoomViewId = 0;
    public const int LevelViewId = 1;

    protected override void Start() {
        roomPrefab.CreatePool();
        levelPrefab.CreatePool();
    }

    public override NodeView Build(int viewId) {
        switch (viewId) {
            case RoomViewId:
                return roomPrefab.Spawn();
            case LevelViewId:
                return levelPrefab.Spawn();
        }
        return null;
    }

}
