namespace vim.Rpc
{
    /// <summary>
    /// A program that takes the transform of the model it imports into from the caller before the
    /// export (the importer's App).
    /// </summary>
    public interface IPrepareExportSupporter
    {
        SetParentTransformResponse SetParentTransform(SetParentTransformRequest request);
    }

    public class SetParentTransformRequest
    {
        public Transform_d ParentTransform { get; set; }
    }

    public enum SetParentTransformStatus
    {
        Success
    }

    public class SetParentTransformResponse
    {
        public SetParentTransformStatus Status { get; set; }
    }
}
