namespace PelvoDor.App;

using PelvoDor.Core;
using System.Windows;

/// <summary>A range of characters to mark in a ticker line.</summary>
/// <param name="Start">First character, counted in characters rather than words.</param>
/// <param name="Length">How many characters.</param>
/// <param name="IsCurrent">True for the hit that the transcript is on.</param>
public sealed record TextHighlight(int Start, int Length, bool IsCurrent);
