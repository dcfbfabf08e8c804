namespace FMDofProbe.Pipeline;

/// <summary>One staff attribute as the game shows it: the rating word ("Excellent") and, when the
/// probe saw it, the exact 1-20 value.</summary>
public sealed class StaffAttr
{
    public string? rating;
    public int? value;
}
