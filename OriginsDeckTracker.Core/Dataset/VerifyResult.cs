namespace OriginsDeckTracker.Core.Dataset;

/// <summary>
/// What <see cref="DatasetVerifier.Verify"/> found: the errors that make the dataset folder
/// unusable, and the notes that do not.
/// </summary>
public sealed class VerifyResult
{
    public VerifyResult(IReadOnlyList<string> errors, IReadOnlyList<string> notes)
    {
        Errors = errors;
        Notes = notes;
    }

    public IReadOnlyList<string> Errors { get; }
    public IReadOnlyList<string> Notes { get; }
}
