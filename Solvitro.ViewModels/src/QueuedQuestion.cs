using System.Diagnostics.CodeAnalysis;
using Solvitro.Core.Models;
using CommunityToolkit.Mvvm.ComponentModel;

namespace Solvitro.ViewModels;

/// <summary>
/// One detected question queued in the assistant panel, holding the transcript segment it came from.
/// <see cref="IsAnswered"/> shows which question goes with the answer below it.
/// </summary>
public sealed partial class QueuedQuestion : ObservableObject
{
    /// <summary>
    /// The segment the question was detected in, held for the life of the entry.
    /// </summary>
    public TranscriptSegment Segment { get; }

    /// <summary>
    /// Set on the question the answer shown below it belongs to.
    /// </summary>
    [ObservableProperty]
    private bool _isAnswered;

    public QueuedQuestion(TranscriptSegment segment)
    {
        Segment = segment;
    }
}
