/*
 * Carries one banner's content: glyph, tint name, title, detail, and an optional button label with
 * its action; DetailLines bounds how far the detail wraps.
 */
using System.Windows;
using System.Windows.Controls;
using System.Windows.Media.Animation;
using System.Windows.Media.Effects;
using System.Windows.Threading;
using PelvoDor.Core;

namespace PelvoDor.App;

public sealed record Banner(string Glyph, string Tint, string Title, string Detail, string Button = null, Action Action = null)
{
    /// <summary>How many lines the detail may wrap to.</summary>
    public int DetailLines { get; init; } = 1;
}
