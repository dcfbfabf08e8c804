namespace FMDofProbe.Pipeline;

public static class Handover
{
    /// <summary>The club's Director of Football changed: who left the post and who took it.</summary>
    public sealed class Event
    {
        public string? From, To;
    }
}
