using System.Collections.Generic;
using static ralveto.Project.Props5;

/// <summary>
/// This class used for DB scenes grids and levels model synchronization for 2D and 3D modes 
/// </summary>
public sealed class DBMediator
{
    public readonly EventedProperty<IReadOnlyList<EntityIdNamed>> OrderedLinkedModels = new EventedProperty<IReadOnlyList<EntityIdNamed>>();
    public readonly EventedProperty<EntityIdNamed> AppliedLevelsModelDescriptor = new EventedProperty<EntityIdNamed>(EntityIdNamed.Empty);
    public readonly EventedProperty<List<EntityIdNamed>> AppliedGridModelDescriptors = new EventedProperty<List<EntityIdNamed>>();
    public readonly EventedProperty<IReadOnlyList<SceneBuilder.LevelMem>> OrderedAppliedLevels = new EventedProperty<IReadOnlyList<SceneBuilder.LevelMem>>();
    public readonly EventedProperty<IReadOnlyList<SceneBuilder.GridMem>> AppliedGrids = new EventedProperty<IReadOnlyList<SceneBuilder.GridMem>>();
}
