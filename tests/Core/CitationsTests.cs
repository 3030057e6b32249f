/*
 * Checks the citation round trip. ContextBuilder stamps a context line with a time, the answer
 * quotes that stamp, and Citations.Linkify turns it into a markdown link. Citations.TryParseLink
 * maps the link's URL back to the segment's Id. A stamp that matches no segment stays plain text.
 */
using Solvitro.Core.Llm;
using Solvitro.Core.Models;
using Solvitro.Core.Speech;

namespace Solvitro.Tests.Core;

public class CitationsTests
{
    [Test]
    public void StampedContextLine_LinksBackToItsSegment()
    {
        var start = new DateTimeOffset(2026, 12, 14, 9, 41, 7, TimeSpan.Zero);
        var first = new TranscriptSegment { Text = "We ship Friday.", StartTime = start, EndTime = start.AddSeconds(2) };
        var second = new TranscriptSegment { Text = "Agreed.", StartTime = start.AddSeconds(5), EndTime = start.AddSeconds(6) };
        var segments = new[] { first, second };

        // The model quotes the stamp that the context line carried.
        var context = ContextBuilder.Build(segments, [], ContextMode.WholeTranscript, 0, withTimestamps: true).Transcript;
        // The slice keeps the second context line up to and including its first ']', which gives
        // exactly the bracketed stamp the model saw.
        var quoted = context.Split('\n')[1][..(context.Split('\n')[1].IndexOf(']') + 1)];
        var markdown = Citations.Linkify($"Confirmed {quoted}, unknown [0:00:01].", segments);

        var url = markdown[(markdown.IndexOf("](") + 2)..markdown.IndexOf(')')];
        Assert.That(Citations.TryParseLink(url, out var id), Is.True);
        Assert.That(id, Is.EqualTo(second.Id));
        Assert.That(markdown, Does.EndWith("unknown [0:00:01]."));
        Assert.That(Citations.TryParseLink("https://example.com", out _), Is.False);
    }
}
