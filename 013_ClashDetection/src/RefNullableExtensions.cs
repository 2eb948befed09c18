// New in the build: written from its caller (IssueTemplateData reads a stamp's colour through it).

public static class RefNullableExtensions
{
    /// <summary>
    /// The held value, or fallback when there is no holder; callable on null.
    /// </summary>
    public static T ValueOrDefault<T>(this RefNullable<T> holder, T fallback) where T : struct
    {
        return holder != null ? holder.Value : fallback;
    }
}
