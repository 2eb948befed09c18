/*
 * Declares observable settings for tagging clashes by grid or by level, each an evented property,
 * and the enums that choose the tagging way.
 */
using System.Collections.Generic;
using static SceneBuilder;
using static ralveto.Project;
using static ralveto.Project.Props5;

namespace clashes
{
    public interface IGridCustomization
    {
        IEventedProperty<string> ClashTitle { get; }
        IEventedProperty<WayOfGridTaggingEnum> WayOfTagging { get; }
        IEventedProperty<float> IntersectionWithin { get; }
    }
    
    public interface ILevelCustomization
    {
        IEventedProperty<string> ClashTitle { get; }
        IEventedProperty<WayOfLevelTaggingEnum> WayOfTagging { get; }
        IEventedProperty<IReadOnlyList<EntityIdNamed>> OrderedLinkedModels { get; }
        IEventedProperty<EntityIdNamed> AppliedLinkedModelId { get; }
        IEventedProperty<IReadOnlyList<LevelMem>> LevelsPreview { get; }
    }

    public enum WayOfGridTaggingEnum
    {
        /// <summary>
        /// Default takes its value from a member declared after it, which C# allows. It equals 0,
        /// so default(WayOfGridTaggingEnum) is both Default and StoreTheClosestGridIntersection,
        /// and StoreGridIntersectionsInProximity is 1.
        /// </summary>
        Default = StoreTheClosestGridIntersection,
        StoreTheClosestGridIntersection = 0,
        StoreGridIntersectionsInProximity,
    }
    
    public enum WayOfLevelTaggingEnum
    {
        /// <summary>
        /// Same scheme: Default and UseTheLevelOfTheArtifact are 0, and UseTheLevelAboveTheArtifact
        /// is 1.
        /// </summary>
        Default = UseTheLevelOfTheArtifact,
        UseTheLevelOfTheArtifact = 0,
        UseTheLevelAboveTheArtifact,
    }
}
