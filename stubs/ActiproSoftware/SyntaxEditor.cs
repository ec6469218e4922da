// Stand-in for ActiproSoftware's WPF syntax editor, which no package registry serves. The editor
// is WPF's own TextBox; it keeps what MainWindow and SolvoVio.Syntax set and read: the text and
// its lines, the selection, the scroll line and the document's current-statement marker. Offsets
// count a line break as one character, "\r\n" too, as the editor's do.
using System;
using System.Collections.Generic;
using System.Windows.Controls;
using System.Windows.Markup;
using ActiproSoftware.Text;
using ActiproSoftware.Windows.Controls.SyntaxEditor.Indicators;

namespace ActiproSoftware.Text
{
    public struct TextPosition
    {
        public TextPosition(int line, int character)
        {
            Line = line;
            Character = character;
        }

        public int Line { get; }
        public int Character { get; }
    }

    public struct TextRange
    {
        public TextRange(int startOffset, int endOffset)
        {
            StartOffset = startOffset;
            EndOffset = endOffset;
        }

        public int StartOffset { get; }
        public int EndOffset { get; }
    }

    public class TextSnapshotLine
    {
        internal TextSnapshotLine(int startOffset)
        {
            StartOffset = startOffset;
        }

        public int StartOffset { get; }
    }

    /// <summary>The editor's text at one moment, split into lines.</summary>
    public class TextSnapshot
    {
        internal TextSnapshot(string text)
        {
            List<TextSnapshotLine> lines = new List<TextSnapshotLine> { new TextSnapshotLine(0) };
            for (int i = 0, offset = 1; i < text.Length; i++, offset++)
            {
                if (IsCrLf(text, i)) i++;
                if (text[i] == '\n') lines.Add(new TextSnapshotLine(offset));
            }
            Lines = lines;
        }

        private static bool IsCrLf(string text, int i)
        {
            return text[i] == '\r' && i + 1 < text.Length && text[i + 1] == '\n';
        }

        /// <summary>The index in text of an offset that counts "\r\n" as one character.</summary>
        internal static int TextIndex(string text, int offset)
        {
            int index = 0;
            for (; offset > 0 && index < text.Length; offset--)
                index += IsCrLf(text, index) ? 2 : 1;
            return index;
        }

        public IReadOnlyList<TextSnapshotLine> Lines { get; }
    }

    public class TextSnapshotRange
    {
        public TextSnapshotRange(TextSnapshot snapshot, int offset)
        {
            Snapshot = snapshot;
            StartOffset = offset;
        }

        public TextSnapshot Snapshot { get; }
        public int StartOffset { get; }
    }
}

namespace ActiproSoftware.Text.Tagging.Implementation
{
    /// <summary>Base of a tagger that marks ranges of one document.</summary>
    public abstract class TaggerBase
    {
        protected TaggerBase(ActiproSoftware.Windows.Controls.SyntaxEditor.EditorDocument document)
        {
            Document = document;
        }

        public ActiproSoftware.Windows.Controls.SyntaxEditor.EditorDocument Document { get; }
    }
}

namespace ActiproSoftware.Windows.Controls.SyntaxEditor.Indicators
{
    /// <summary>The one current-statement marker of a document, or none.</summary>
    public class StatementIndicator
    {
        public TextSnapshotRange Instance { get; private set; }

        public void Clear()
        {
            Instance = null;
        }

        public void SetInstance(TextSnapshotRange range)
        {
            Instance = range;
        }
    }

    public class IndicatorManager
    {
        public StatementIndicator CurrentStatement { get; } = new StatementIndicator();
    }
}

namespace ActiproSoftware.Windows.Controls.SyntaxEditor
{
    public enum SelectionModes
    {
        Reset
    }

    public enum TextViewVerticalAnchorPlacement
    {
        Top,
        Center
    }

    public class TextViewScrollState
    {
        public TextViewScrollState(TextPosition position, TextViewVerticalAnchorPlacement placement = TextViewVerticalAnchorPlacement.Top)
        {
            Position = position;
            VerticalAnchorPlacement = placement;
        }

        public TextPosition Position { get; }
        public TextViewVerticalAnchorPlacement VerticalAnchorPlacement { get; }
        public double HorizontalAmount { get; internal set; }
    }

    public class EditorDocument
    {
        public IndicatorManager IndicatorManager { get; } = new IndicatorManager();
    }

    public class EditorSnapshotChangedEventArgs : EventArgs
    {
    }

    public class ViewScroller
    {
        private readonly SyntaxEditor editor;

        internal ViewScroller(SyntaxEditor editor)
        {
            this.editor = editor;
        }

        public void ScrollTo(TextViewScrollState state)
        {
            editor.ScrollLine = state.Position.Line;
            if (state.Position.Line < editor.LineCount) editor.ScrollToLine(state.Position.Line);
        }
    }

    public class EditorSelection
    {
        private readonly SyntaxEditor editor;

        internal EditorSelection(SyntaxEditor editor)
        {
            this.editor = editor;
        }

        public void SelectRange(TextRange range, SelectionModes mode)
        {
            int start = TextSnapshot.TextIndex(editor.Text, range.StartOffset);
            int end = Math.Max(start, TextSnapshot.TextIndex(editor.Text, range.EndOffset));
            editor.Select(start, end - start);
        }
    }

    public class EditorView
    {
        private readonly SyntaxEditor editor;

        internal EditorView(SyntaxEditor editor)
        {
            this.editor = editor;
            Scroller = new ViewScroller(editor);
            Selection = new EditorSelection(editor);
        }

        public TextSnapshot CurrentSnapshot { get { return new TextSnapshot(editor.Text); } }
        public ViewScroller Scroller { get; }
        public EditorSelection Selection { get; }

        public TextViewScrollState ScrollState
        {
            get { return new TextViewScrollState(new TextPosition(editor.ScrollLine, 0)) { HorizontalAmount = editor.HorizontalOffset }; }
        }
    }

    [ContentProperty("Document")]
    public class SyntaxEditor : TextBox
    {
        public SyntaxEditor()
        {
            AcceptsReturn = true;
            AcceptsTab = true;
            // The editor selects an error line while the error list holds the focus.
            IsInactiveSelectionHighlightEnabled = true;
            ActiveView = new EditorView(this);
            TextChanged += (s, e) => DocumentTextChanged?.Invoke(this, new EditorSnapshotChangedEventArgs());
        }

        public EditorDocument Document { get; set; } = new EditorDocument();
        public bool IsLineNumberMarginVisible { get; set; }
        public EditorView ActiveView { get; }
        internal int ScrollLine { get; set; }

        public event EventHandler<EditorSnapshotChangedEventArgs> DocumentTextChanged;
    }
}
