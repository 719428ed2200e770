using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using Microsoft.VisualStudio.Text;
using Microsoft.VisualStudio.Text.Editor;
using Microsoft.VisualStudio.Text.Formatting;
using Microsoft.VisualStudio.Utilities;

namespace PriteDor.Tests.Documents
{
    // The editor's text implementation does not ship in a package, so the tests build snapshots from
    // these: text split at "\n", a version that carries the changes leading to the next one.
    internal sealed class TestSnapshot : ITextSnapshot
    {
        private readonly string _text;
        private readonly List<int> _lineStarts = new List<int> { 0 };

        public TestSnapshot(string text, int versionNumber = 0, params ITextChange[] changesToNext)
        {
            _text = text;
            for (int i = 0; i < text.Length; i++)
            {
                if (text[i] == '\n') _lineStarts.Add(i + 1);
            }
            Version = new TestVersion(versionNumber, text.Length, changesToNext);
        }

        public ITextVersion Version { get; }
        public int Length => _text.Length;
        public int LineCount => _lineStarts.Count;
        public char this[int position] => _text[position];
        public string GetText() => _text;
        public string GetText(Span span) => _text.Substring(span.Start, span.Length);
        public string GetText(int startIndex, int length) => _text.Substring(startIndex, length);
        public int GetLineNumberFromPosition(int position) => _lineStarts.FindLastIndex(start => start <= position);
        public ITextSnapshotLine GetLineFromPosition(int position) => GetLineFromLineNumber(GetLineNumberFromPosition(position));

        public ITextSnapshotLine GetLineFromLineNumber(int lineNumber)
        {
            int start = _lineStarts[lineNumber];
            int endWithBreak = lineNumber + 1 < _lineStarts.Count ? _lineStarts[lineNumber + 1] : _text.Length;
            return new TestLine(this, lineNumber, start, endWithBreak - start - (endWithBreak > start && _text[endWithBreak - 1] == '\n' ? 1 : 0), endWithBreak - start);
        }

        public IEnumerable<ITextSnapshotLine> Lines => Enumerable.Range(0, LineCount).Select(GetLineFromLineNumber);
        /// <summary>
        /// Members the tests do not reach throw, so code that comes to need them fails at once
        /// instead of reading defaults.
        /// </summary>
        public ITextBuffer TextBuffer => throw new NotSupportedException();
        public IContentType ContentType => throw new NotSupportedException();
        public char[] ToCharArray(int startIndex, int length) => throw new NotSupportedException();
        public void CopyTo(int sourceIndex, char[] destination, int destinationIndex, int count) => throw new NotSupportedException();
        public ITrackingPoint CreateTrackingPoint(int position, PointTrackingMode trackingMode) => throw new NotSupportedException();
        public ITrackingPoint CreateTrackingPoint(int position, PointTrackingMode trackingMode, TrackingFidelityMode trackingFidelity) => throw new NotSupportedException();
        public ITrackingSpan CreateTrackingSpan(Span span, SpanTrackingMode trackingMode) => throw new NotSupportedException();
        public ITrackingSpan CreateTrackingSpan(Span span, SpanTrackingMode trackingMode, TrackingFidelityMode trackingFidelity) => throw new NotSupportedException();
        public ITrackingSpan CreateTrackingSpan(int start, int length, SpanTrackingMode trackingMode) => throw new NotSupportedException();
        public ITrackingSpan CreateTrackingSpan(int start, int length, SpanTrackingMode trackingMode, TrackingFidelityMode trackingFidelity) => throw new NotSupportedException();
        public void Write(TextWriter writer, Span span) => throw new NotSupportedException();
        public void Write(TextWriter writer) => throw new NotSupportedException();
    }

    /// <summary>
    /// Start and the lengths are given; End, the extents and the break text are derived from them,
    /// so they cannot disagree.
    /// </summary>
    internal sealed class TestLine : ITextSnapshotLine
    {
        public TestLine(ITextSnapshot snapshot, int lineNumber, int start, int length, int lengthIncludingLineBreak)
        {
            Snapshot = snapshot;
            LineNumber = lineNumber;
            Start = new SnapshotPoint(snapshot, start);
            Length = length;
            LengthIncludingLineBreak = lengthIncludingLineBreak;
        }

        public ITextSnapshot Snapshot { get; }
        public int LineNumber { get; }
        public SnapshotPoint Start { get; }
        public int Length { get; }
        public int LengthIncludingLineBreak { get; }
        public int LineBreakLength => LengthIncludingLineBreak - Length;
        public SnapshotPoint End => Start + Length;
        public SnapshotPoint EndIncludingLineBreak => Start + LengthIncludingLineBreak;
        public SnapshotSpan Extent => new SnapshotSpan(Start, Length);
        public SnapshotSpan ExtentIncludingLineBreak => new SnapshotSpan(Start, LengthIncludingLineBreak);
        public string GetText() => Extent.GetText();
        public string GetTextIncludingLineBreak() => ExtentIncludingLineBreak.GetText();
        public string GetLineBreakText() => new SnapshotSpan(End, LineBreakLength).GetText();
    }

    /// <summary>
    /// Changes holds the changes that lead to the next version. A version here never repeats an
    /// earlier one, so ReiteratedVersionNumber is its own number.
    /// </summary>
    internal sealed class TestVersion : ITextVersion
    {
        public TestVersion(int versionNumber, int length, ITextChange[] changes)
        {
            VersionNumber = versionNumber;
            Length = length;
            Changes = new TestChanges(changes);
        }

        public int VersionNumber { get; }
        public int Length { get; }
        public INormalizedTextChangeCollection Changes { get; }
        public int ReiteratedVersionNumber => VersionNumber;
        public ITextVersion Next => throw new NotSupportedException();
        public ITextBuffer TextBuffer => throw new NotSupportedException();
        public ITrackingPoint CreateTrackingPoint(int position, PointTrackingMode trackingMode) => throw new NotSupportedException();
        public ITrackingPoint CreateTrackingPoint(int position, PointTrackingMode trackingMode, TrackingFidelityMode trackingFidelity) => throw new NotSupportedException();
        public ITrackingSpan CreateTrackingSpan(Span span, SpanTrackingMode trackingMode) => throw new NotSupportedException();
        public ITrackingSpan CreateTrackingSpan(Span span, SpanTrackingMode trackingMode, TrackingFidelityMode trackingFidelity) => throw new NotSupportedException();
        public ITrackingSpan CreateTrackingSpan(int start, int length, SpanTrackingMode trackingMode) => throw new NotSupportedException();
        public ITrackingSpan CreateTrackingSpan(int start, int length, SpanTrackingMode trackingMode, TrackingFidelityMode trackingFidelity) => throw new NotSupportedException();
        public ITrackingSpan CreateCustomTrackingSpan(Span span, TrackingFidelityMode trackingFidelity, object customState, CustomTrackToVersion behavior) => throw new NotSupportedException();
    }

    /// <summary>
    /// The list keeps the order given and is never sorted or merged, so tests must pass changes
    /// sorted and non-overlapping, as a normalized collection would hold them.
    /// </summary>
    internal sealed class TestChanges : List<ITextChange>, INormalizedTextChangeCollection
    {
        public TestChanges(IEnumerable<ITextChange> changes) : base(changes)
        {
        }

        /// <summary>
        /// This and LineCountDelta claim no lines are added or removed, which holds only for change
        /// texts without '\n'.
        /// </summary>
        public bool IncludesLineChanges => false;
    }

    /// <summary>
    /// A change at oldPosition in the old text; newPosition is where it lands in the new text.
    /// </summary>
    internal sealed class TestChange : ITextChange
    {
        /// <summary>
        /// newPosition is not computed: the caller shifts it by earlier changes, e.g. the second X
        /// in "a b" is old 2, new 3 after the first insert adds 1.
        /// </summary>
        public TestChange(int oldPosition, int newPosition, string oldText, string newText)
        {
            OldPosition = oldPosition;
            NewPosition = newPosition;
            OldText = oldText;
            NewText = newText;
        }

        public int OldPosition { get; }
        public int NewPosition { get; }
        public string OldText { get; }
        public string NewText { get; }
        public int OldLength => OldText.Length;
        public int NewLength => NewText.Length;
        public Span OldSpan => new Span(OldPosition, OldLength);
        public Span NewSpan => new Span(NewPosition, NewLength);
        public int OldEnd => OldSpan.End;
        public int NewEnd => NewSpan.End;
        public int Delta => NewLength - OldLength;
        public int LineCountDelta => 0;
    }

    /// <summary>
    /// A stream selection between two points; it is reversed when the caret is before the anchor,
    /// and Start and End are always in text order.
    /// </summary>
    internal sealed class TestSelection : ITextSelection
    {
        public TestSelection(ITextSnapshot snapshot, int anchor, int active)
        {
            AnchorPoint = new VirtualSnapshotPoint(new SnapshotPoint(snapshot, anchor));
            ActivePoint = new VirtualSnapshotPoint(new SnapshotPoint(snapshot, active));
        }

        public VirtualSnapshotPoint AnchorPoint { get; }
        public VirtualSnapshotPoint ActivePoint { get; }
        public bool IsEmpty => AnchorPoint == ActivePoint;
        public bool IsReversed => ActivePoint < AnchorPoint;
        public VirtualSnapshotPoint Start => IsReversed ? ActivePoint : AnchorPoint;
        public VirtualSnapshotPoint End => IsReversed ? AnchorPoint : ActivePoint;
        public ITextView TextView => throw new NotSupportedException();
        public NormalizedSnapshotSpanCollection SelectedSpans => throw new NotSupportedException();
        public System.Collections.ObjectModel.ReadOnlyCollection<VirtualSnapshotSpan> VirtualSelectedSpans => throw new NotSupportedException();
        public VirtualSnapshotSpan StreamSelectionSpan => throw new NotSupportedException();
        public TextSelectionMode Mode { get => TextSelectionMode.Stream; set => throw new NotSupportedException(); }
        public bool IsActive { get => true; set => throw new NotSupportedException(); }
        public bool ActivationTracksFocus { get => true; set => throw new NotSupportedException(); }
        public event EventHandler SelectionChanged { add { } remove { } }
        public void Select(SnapshotSpan selectionSpan, bool isReversed) => throw new NotSupportedException();
        public void Select(VirtualSnapshotPoint anchorPoint, VirtualSnapshotPoint activePoint) => throw new NotSupportedException();
        public VirtualSnapshotSpan? GetSelectionOnTextViewLine(ITextViewLine line) => throw new NotSupportedException();
        public void Clear() => throw new NotSupportedException();
    }
}
