/// <summary>
/// The outcome of a conflict: canceled, resolved or skipped.
/// </summary>
public enum ConflictResolveResult {
  Canceled, Resolved, Skipped
}
