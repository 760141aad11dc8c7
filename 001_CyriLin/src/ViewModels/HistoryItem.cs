namespace CyriLin.ViewModels;

/// <summary>One connection that ended: its target, how it ended, how long it ran and when.</summary>
public sealed record HistoryItem(string Type, string Outcome, string Duration, string At);
