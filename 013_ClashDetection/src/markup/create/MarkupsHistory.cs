/*
 * Keeps undo and redo stacks of markup-editor actions and replays them through an
 * IHistoryUndoRedoHandler. AddHistory pushes a new element onto the undo stack. It merges the
 * element into the top entry instead when both allow continuous changes, are the same runtime
 * type, target the same markup index and arrive within 0.7 seconds; a new, unmerged entry clears
 * the redo stack. Undo and Redo move the top element between the stacks and call its Undo or Redo
 * on the handler. They first ask the handler whether the element's view is showing, so a call may
 * only switch views. Each nested element type forwards to one matching handler method.
 */
using System;
using System.Collections.Generic;
using UnityEngine;
using vim;
using issue;
using Vector3 = UnityEngine.Vector3;

namespace markup.create
{
    public class MarkupsHistory
    {
        /// <summary>
        /// Largest gap, in seconds, at which a continuous change is folded into the previous entry.
        /// The gap is measured against the previous entry's time, which UpdateFrom refreshes, so a
        /// steady stream of steps each under 0.7 s apart collapses into one entry however long it
        /// lasts.
        /// </summary>
        private const float TIMEOUT_TO_SEPARATE_ELEMS = 0.7f;

        /// <summary>
        /// Raised by AddHistory and Clear, and by Undo or Redo only when they actually apply an
        /// element; subscribers can then read UndoStackLength and RedoStackLength.
        /// </summary>
        public event Action UndoRedoStackChanged;

        /// <summary>
        /// Receives every replayed action from the elements and decides, through IsOnTheView and
        /// TrySetView, whether a replay can happen now.
        /// </summary>
        private IHistoryUndoRedoHandler manager;

        /// <summary>
        /// The top is the most recent action; Undo moves it to redoStack, Redo moves it back, so an
        /// element lives in exactly one stack until it is cleared.
        /// </summary>
        private Stack<IHistoryElem> undoStack = new Stack<IHistoryElem>();
        private Stack<IHistoryElem> redoStack = new Stack<IHistoryElem>();
        /// <summary>
        /// Each flag lets the matching statistic be sent at most once between calls to Clear.
        /// </summary>
        private bool statRedoSent;
        private bool statUndoSent;

        public MarkupsHistory(IHistoryUndoRedoHandler man)
        {
            this.manager = man;
        }

        /// <summary>
        /// A null element changes no stack but still raises UndoRedoStackChanged.
        /// </summary>
        public void AddHistory(IHistoryElem historyElem)
        {
            if(historyElem != null)
            {
                bool historyElemAddedToLast = false;
                // Only an element that declares itself continuous can merge, and only into an
                // existing top entry; that entry is popped for inspection and pushed back
                // afterwards whatever the outcome.
                if(undoStack.Count > 0 && historyElem.changesCanBeContinious)
                {
                    var prev = undoStack.Pop();
                    // The previous entry must also be continuous and of the exact same runtime
                    // type, and markup entries must target the same markupIndex, so resizing two
                    // different markups quickly still gives two entries. The cast of historyElem
                    // cannot fail here because both elements have the same type.
                    if(prev.changesCanBeContinious && prev.GetType() == historyElem.GetType()
                        && (!(prev is MarkupHistoryElem) || ((MarkupHistoryElem)prev).markupIndex == ((MarkupHistoryElem)historyElem).markupIndex))
                    {
						// Example: a size slider sends steps at 0.0 s and 0.4 s; 0.4 < 0.7, so the
						// second step updates the first entry. A step arriving 0.9 s after the
						// last merge fails the test and becomes a new entry.
						if ((historyElem.time - prev.time).TotalSeconds < TIMEOUT_TO_SEPARATE_ELEMS)
						{
							historyElemAddedToLast = true;
							// The older entry keeps its starting values and adopts the newer end
							// values; its time is refreshed to now, so the merge window slides
							// with each merged step.
							prev.UpdateFrom(historyElem);
                        }
                    }
                    undoStack.Push(prev);
                }

                // A merged change leaves redoStack as it was. A new entry makes the redo entries
                // unreachable, so they are discarded and each gets its Clear call.
                if(!historyElemAddedToLast)
                {
                    undoStack.Push(historyElem);
                    ClearStack(redoStack);
                }
            }
            UndoRedoChanged();
        }

        /// <summary>
        /// Returns without raising the event when there is nothing to undo.
        /// </summary>
        public void Undo()
        {
            if (undoStack.Count == 0)
            {
                return;
            }

            // The undo statistic is sent on the first Undo that finds a non-empty stack after
            // construction or Clear.
            if(!statUndoSent)
            {
                Statistics.AddStat(StatActionType.markup_undo);
                statUndoSent = true;
            }

            // When the element's view is not showing and the handler switches to it, this call
            // only changes the view. The element stays on top of undoStack and no event is raised,
            // so a further Undo applies it once the view reports as showing.
            if (ShouldApplyHistoryWhenChangingView(undoStack.Peek()))
            {
                // The element changes stacks before its Undo runs on the handler.
                var h = undoStack.Pop();
                redoStack.Push(h);
                h.Undo(manager);
                
                UndoRedoChanged();
            }
        }

        /// <summary>
        /// Mirrors Undo with the stacks swapped: an empty redo stack returns silently, the redo
        /// statistic is sent once, and a view switch can take up the whole call.
        /// </summary>
        public void Redo()
        {
            if (redoStack.Count == 0)
            {
                return;
            }

			if (!statRedoSent)
			{
				Statistics.AddStat(StatActionType.markup_redo);
                statRedoSent = true;
            }

            // As in Undo, a false result leaves the element on redoStack for the next Redo call.
            if (ShouldApplyHistoryWhenChangingView(redoStack.Peek()))
            {
                var h = redoStack.Pop();
                undoStack.Push(h);
                h.Redo(manager);

                UndoRedoChanged();
            }
        }

        /// <summary>
        /// Returns true when the element's view is already showing, or when the handler cannot
        /// switch to it, in which case the element is applied on the current view. Returns false
        /// only when TrySetView has just switched to the required view.
        /// </summary>
        private bool ShouldApplyHistoryWhenChangingView(IHistoryElem historyElem)
        {
            //if we doing same thing that we are need not switch view. apply now
            bool shouldApplyNow = manager.IsOnTheView(historyElem.historyOverView);
            if(!shouldApplyNow)
            {
                //if we do another thing we need set required tab
                if (manager.TrySetView(historyElem.historyOverView))
                {
                    shouldApplyNow = false;
                }
                else
                {
                    //if we can not set required tab, just apply now
                    shouldApplyNow = true;
                }
            }
            return shouldApplyNow;
        }

        /// <summary>
        /// Pops top-down until empty, calling Clear on each popped element so it can drop what it
        /// holds.
        /// </summary>
        private void ClearStack(Stack<IHistoryElem> stack)
        {
            while(stack.Count > 0)
            {
                stack.Pop().Clear();
            }
        }

        /// <summary>
        /// Resets both statistic flags, so the next undo and the next redo are each reported again,
        /// then empties both stacks and raises the event.
        /// </summary>
        public void Clear()
        {
            statRedoSent = false;
            statUndoSent = false;

            ClearStack(undoStack);
            ClearStack(redoStack);
            UndoRedoChanged();
        }

        private void UndoRedoChanged()
        {
            if (UndoRedoStackChanged != null)
            {
                UndoRedoStackChanged();
            }
        }

        /// <summary>
        /// Number of steps Undo can take; merged changes count as one.
        /// </summary>
        public int UndoStackLength
        {
            get
            {
                return undoStack.Count;
            }
        }

        public int RedoStackLength
        {
            get
            {
                return redoStack.Count;
            }
        }

        /// <summary>
        /// Groups several elements into one undo step tied to a single view. Undo runs the parts
        /// from last to first and Redo from first to last, so a group unwinds in the reverse of its
        /// apply order. The group is never continuous, so AddHistory never merges into it.
        /// </summary>
        public class MultiHistoryElem : IHistoryElem
        {
            private List<IHistoryElem> elems;

            public MultiHistoryElem(List<IHistoryElem> elems, HistoryOverView historyOverView)
            {
                this.historyOverView = historyOverView;
                // Copies the list, so later changes to the caller's list do not alter the group.
                this.elems = new List<IHistoryElem>(elems);
            }

            /// <summary>
            /// Forwards Clear to every part when the group is dropped from a stack.
            /// </summary>
            public void Clear()
            {
                elems.ForEach(e =>
                {
                    e.Clear();
                });
            }

            public void Undo(IHistoryUndoRedoHandler man)
            {
                for(int i = elems.Count -1;i >= 0;i--)
                {
                    elems[i].Undo(man);
                }
            }

            public void Redo(IHistoryUndoRedoHandler man)
            {
                for (int i = 0; i < elems.Count; i++)
                {
                    elems[i].Redo(man);
                }
            }

            public HistoryOverView historyOverView
            {
                get;
                private set;
            }

            public bool changesCanBeContinious
            {
                get
                {
                    return false;
                }
            }

            public DateTime time
            {
                get;
                set;
            }

            /// <summary>
            /// Not reached through AddHistory, which calls UpdateFrom only on continuous entries.
            /// </summary>
            public void UpdateFrom(IHistoryElem fromData)
            {

            }
        }

        /// <summary>
        /// Base for actions on one markup, identified by markupIndex, which AddHistory compares
        /// before merging. The constructor stamps time with the current clock and UpdateFrom
        /// refreshes it. changesCanBeContinious is false unless a subclass sets it, and only the
        /// size and stroke-thickness entries do.
        /// </summary>
        public abstract class MarkupHistoryElem : IHistoryElem
        {
            /// <summary>
            /// Index of the markup the action applies to; only entries with equal indexes merge.
            /// </summary>
            public int markupIndex;
            public HistoryOverView historyOverView
            {
                get;
                set;
            }
            public DateTime time
            {
                get;
                set;
            }
            public bool changesCanBeContinious
            {
                get;
                set;
            }

            public MarkupHistoryElem(HistoryOverView historyOverView, int markupIndex)
            {
                this.historyOverView = historyOverView;
                this.markupIndex = markupIndex;
                UpdateTime();
            }

            /// <summary>
            /// Local clock time; AddHistory only uses the difference between two such stamps.
            /// </summary>
            protected void UpdateTime()
            {
                time = DateTime.Now;
            }

            /// <summary>
            /// The base merge only refreshes the time; continuous subclasses also copy the newer
            /// end value.
            /// </summary>
            public virtual void UpdateFrom(IHistoryElem fromData)
            {
                UpdateTime();
            }

            public abstract void Undo(IHistoryUndoRedoHandler man);

            public abstract void Redo(IHistoryUndoRedoHandler man);

            /// <summary>
            /// Markup entries release nothing when dropped from a stack.
            /// </summary>
            public void Clear()
            {

            }
        }

        /// <summary>
        /// Records a 3D position change for the handler. Its view is always POSITION_3D and it
        /// never merges. previous is nullable, while next always holds a value.
        /// </summary>
        public class Position3DChanged : IHistoryElem
        {
            public DataWithChange<Vector3>? previous; //for undo
            public DataWithChange<Vector3> next;//for redo

            private bool destroyOnClear = false;

            public HistoryOverView historyOverView
            {
                get
                {
                    return HistoryOverView.POSITION_3D;
                }
            }

            public DateTime time
            {
                get;
                set;
            }

            public bool changesCanBeContinious
            {
                get
                {
                    return false;
                }
            }

            public Position3DChanged(DataWithChange<Vector3>? previous, DataWithChange<Vector3> next)
            {
                this.previous = previous;
                this.next = next;
            }

            public void Undo(IHistoryUndoRedoHandler man)
            {
                man.Undo_Pos3dChanged(this);
            }

            public void Redo(IHistoryUndoRedoHandler man)
            {
                man.Redo_Pos3dChanged(this);
            }

            public void Clear()
            {

            }

            /// <summary>
            /// Not reached through AddHistory, because this entry is not continuous.
            /// </summary>
            public void UpdateFrom(IHistoryElem fromData)
            {
                //no needs to update current markup
            }
        }

        /// <summary>
        /// Records an image replacement with its view fixed to IMAGE. Either side may be null.
        /// </summary>
        public class TextureChanged : IHistoryElem
        {
            public TextureInfo? previous; //for undo
            public TextureInfo? next;//for redo

            private bool destroyOnClear = false;

            public HistoryOverView historyOverView
            {
                get
                {
                    return HistoryOverView.IMAGE;
                }
            }

            public DateTime time
            {
                get;
                set;
            }

            public bool changesCanBeContinious
            {
                get
                {
                    return false;
                }
            }

            public TextureChanged(TextureInfo? previous, TextureInfo? next)
            {
                this.previous = previous;
                this.next = next;
            }

            public void Undo(IHistoryUndoRedoHandler man)
            {
                man.Undo_TextureChanged(this);
            }

            public void Redo(IHistoryUndoRedoHandler man)
            {
                man.Redo_TextureChanged(this);
            }

            /// <summary>
            /// Sets both texture infos to null when the entry is dropped from a stack, so the entry
            /// no longer holds them.
            /// </summary>
            public void Clear()
            {
                previous = null;
                next = null;
            }

            public void UpdateFrom(IHistoryElem fromData)
            {
                //no needs to update current markup
            }
        }

        /// <summary>
        /// Carries the created markup's raw data together with its index for Undo_MarkupCreated and
        /// Redo_MarkupCreated.
        /// </summary>
        public class MarkupCreated : MarkupHistoryElem
        {
            public IRawData newMarkup;

            public MarkupCreated(HistoryOverView historyView, int markupIndex, IRawData
                newMarkup) : base(historyView, markupIndex)
            {
                this.newMarkup = newMarkup;
            }

            public override void Undo(IHistoryUndoRedoHandler man)
            {
                man.Undo_MarkupCreated(this);
            }

            public override void Redo(IHistoryUndoRedoHandler man)
            {
                man.Redo_MarkupCreated(this);
            }
        }

        /// <summary>
        /// Carries the raw data the markup had before deletion, with its index, for
        /// Undo_MarkupDeleted and Redo_MarkupDeleted.
        /// </summary>
        public class MarkupDeleted : MarkupHistoryElem
        {
            public IRawData wasMarkup;

            public MarkupDeleted(HistoryOverView historyView, int markupIndex, IRawData wasMarkup) : base(historyView, markupIndex)
            {
                this.wasMarkup = wasMarkup;
            }

            public override void Undo(IHistoryUndoRedoHandler man)
            {
                man.Undo_MarkupDeleted(this);
            }

            public override void Redo(IHistoryUndoRedoHandler man)
            {
                man.Redo_MarkupDeleted(this);
            }
        }
        
        /// <summary>
        /// Base for changes that carry a from/to position record. The text, text-size and
        /// stroke-thickness entries derive from it, so each of them carries the position change
        /// too.
        /// </summary>
        public class MarkupMoved : MarkupHistoryElem
        {
            public MarkupChangePositionData moveChangeData;

            public MarkupMoved(HistoryOverView historyView, int markupIndex, MarkupChangePositionData movedFromData) : base(historyView, markupIndex)
            {
                this.moveChangeData = movedFromData;
            }

            public override void Undo(IHistoryUndoRedoHandler man)
            {
                man.Undo_MarkupMoved(this);
            }

            public override void Redo(IHistoryUndoRedoHandler man)
            {
                man.Redo_MarkupMoved(this);
            }
        }

        /// <summary>
        /// Stores the old and new text; it stays non-continuous, so every text edit is its own undo
        /// step.
        /// </summary>
        public class TextPropChanged : MarkupMoved
        {
            public string textFrom;
            public string textTo;

            public TextPropChanged(HistoryOverView historyView, int markupIndex,
                MarkupChangePositionData movedFromData, string textFrom, string textTo) : base(historyView, markupIndex, movedFromData)
            {
                this.textFrom = textFrom;
                this.textTo = textTo;
            }

            public override void Undo(IHistoryUndoRedoHandler man)
            {
                man.Undo_MarkupTextChanged(this);
            }

            public override void Redo(IHistoryUndoRedoHandler man)
            {
                man.Redo_MarkupTextChanged(this);
            }
        }

        /// <summary>
        /// Continuous entry for text size changes. Quick consecutive size steps on the same markup
        /// merge into one entry.
        /// </summary>
        public class TextSizePropChanged : MarkupMoved
        {
            public float sizeFrom;
            public float sizeTo;

            public TextSizePropChanged(HistoryOverView historyView, int markupIndex, 
                MarkupChangePositionData movedFromData, float sizeFrom, float sizeTo) : 
                base(historyView, markupIndex, movedFromData)
            {
                this.sizeFrom = sizeFrom;
                this.sizeTo = sizeTo;
                this.changesCanBeContinious = true;
            }

            public override void Undo(IHistoryUndoRedoHandler man)
            {
                man.Undo_MarkupTextSizeChanged(this);
            }

            public override void Redo(IHistoryUndoRedoHandler man)
            {
                man.Redo_MarkupTextSizeChanged(this);
            }

            /// <summary>
            /// Keeps sizeFrom and the starting position but adopts the newer sizeTo and position
            /// end, so the merged entry spans the whole change. Example: 10 to 12, then 12 to 14
            /// within the window, becomes one entry from 10 to 14. An argument of another type only
            /// refreshes the time.
            /// </summary>
            public override void UpdateFrom(IHistoryElem fromData)
            {
                base.UpdateFrom(fromData);
                var txtSizeChange = fromData as TextSizePropChanged;
                if (txtSizeChange != null)
                {
                    sizeTo = txtSizeChange.sizeTo;
                    moveChangeData.to = txtSizeChange.moveChangeData.to;
                }
            }
        }

        /// <summary>
        /// Continuous entry for stroke thickness; merges like TextSizePropChanged.
        /// </summary>
        public class StrokeThicknessPropChanged : MarkupMoved
        {
            public float strokeThicknessFrom;
            public float strokeThicknessTo;

            public StrokeThicknessPropChanged(HistoryOverView historyView, int markupIndex,
                MarkupChangePositionData movedFromData, float strokeThicknessFrom, float strokeThicknessTo) : 
                base(historyView, markupIndex, movedFromData)
            {
                this.strokeThicknessFrom = strokeThicknessFrom;
                this.strokeThicknessTo = strokeThicknessTo;
                this.changesCanBeContinious = true;
            }

            public override void Undo(IHistoryUndoRedoHandler man)
            {
                man.Undo_MarkupStrokeThicknessChanged(this);
            }

            public override void Redo(IHistoryUndoRedoHandler man)
            {
                man.Redo_MarkupStrokeThicknessChanged(this);
            }

            /// <summary>
            /// Keeps strokeThicknessFrom and the starting position and takes the newer end values.
            /// Example: 1 to 2, then 2 to 3, becomes 1 to 3.
            /// </summary>
            public override void UpdateFrom(IHistoryElem fromData)
            {
                base.UpdateFrom(fromData);
                var strokeThicknessChange = fromData as StrokeThicknessPropChanged;
                if(strokeThicknessChange != null)
                {
                    strokeThicknessTo = strokeThicknessChange.strokeThicknessTo;
                    moveChangeData.to = strokeThicknessChange.moveChangeData.to;
                }
            }
        }

        /// <summary>
        /// Continuous arrow size entry that carries no position record.
        /// </summary>
        public class ArrowSizePropChanged : MarkupHistoryElem
        {
            public float oldValue;
            public float newValue;

            public ArrowSizePropChanged(HistoryOverView historyView, int markupIndex,
                float oldValue, float newValue) : base(historyView, markupIndex)
            {
                this.oldValue = oldValue;
                this.newValue = newValue;
                this.changesCanBeContinious = true;
            }

            public override void Undo(IHistoryUndoRedoHandler man)
            {
                man.Undo_MarkupArrowSizePropChanged(this);
            }

            public override void Redo(IHistoryUndoRedoHandler man)
            {
                man.Redo_MarkupArrowSizePropChanged(this);
            }

            /// <summary>
            /// oldValue stays from the first step and newValue comes from the latest; an argument
            /// of another type only refreshes the time.
            /// </summary>
            public override void UpdateFrom(IHistoryElem fromData)
            {
                base.UpdateFrom(fromData);
                var arrowSizeChanged = fromData as ArrowSizePropChanged;
                if (arrowSizeChanged != null)
                {
                    newValue = arrowSizeChanged.newValue;
                }
            }
        }

        /// <summary>
        /// Discrete change between two line types; it is not continuous, so each change is a
        /// separate step.
        /// </summary>
        public class StrokeTypePropChanged : MarkupHistoryElem
        {
            public LineTypeEnum oldValue;
            public LineTypeEnum newValue;

            public StrokeTypePropChanged(HistoryOverView historyView, int markupIndex,
                LineTypeEnum oldValue, LineTypeEnum newValue) : base(historyView, markupIndex)
            {
                this.oldValue = oldValue;
                this.newValue = newValue;
            }

            public override void Undo(IHistoryUndoRedoHandler man)
            {
                man.Undo_MarkupStrokeTypePropChanged(this);
            }

            public override void Redo(IHistoryUndoRedoHandler man)
            {
                man.Redo_MarkupStrokeTypePropChanged(this);
            }
        }

        /// <summary>
        /// Text colour change; discrete, so it never merges.
        /// </summary>
        public class TextColorPropChanged : MarkupHistoryElem
        {
            public ColorTypeEnum oldValue;
            public ColorTypeEnum newValue;

            public TextColorPropChanged(HistoryOverView historyView, int markupIndex,
                ColorTypeEnum oldValue, ColorTypeEnum newValue) : base(historyView, markupIndex)
            {
                this.oldValue = oldValue;
                this.newValue = newValue;
            }

            public override void Undo(IHistoryUndoRedoHandler man)
            {
                man.Undo_MarkupTextColorPropChanged(this);
            }

            public override void Redo(IHistoryUndoRedoHandler man)
            {
                man.Redo_MarkupTextColorPropChanged(this);
            }
        }

        public class TextAlignmentPropChanged : MarkupHistoryElem
        {
            public TextAlignmentEnum oldValue;
            public TextAlignmentEnum newValue;

            public TextAlignmentPropChanged(HistoryOverView historyView, int markupIndex,
                TextAlignmentEnum oldValue, TextAlignmentEnum newValue) : base(historyView, markupIndex)
            {
                this.oldValue = oldValue;
                this.newValue = newValue;
            }

            public override void Undo(IHistoryUndoRedoHandler man)
            {
                man.Undo_MarkupTextAlignmentPropChanged(this);
            }

            public override void Redo(IHistoryUndoRedoHandler man)
            {
                man.Redo_MarkupTextAlignmentPropChanged(this);
            }
        }

        /// <summary>
        /// Stroke colour change; discrete, so it never merges.
        /// </summary>
        public class StrokeColorPropChanged : MarkupHistoryElem
        {
            public ColorTypeEnum oldValue;
            public ColorTypeEnum newValue;

            public StrokeColorPropChanged(HistoryOverView historyView, int markupIndex,
                ColorTypeEnum oldValue, ColorTypeEnum newValue) : base(historyView, markupIndex)
            {
                this.oldValue = oldValue;
                this.newValue = newValue;
            }

            public override void Undo(IHistoryUndoRedoHandler man)
            {
                man.Undo_MarkupStrokeColorPropChanged(this);
            }

            public override void Redo(IHistoryUndoRedoHandler man)
            {
                man.Redo_MarkupStrokeColorPropChanged(this);
            }
        }

        /// <summary>
        /// Fill colour change; discrete, so it never merges.
        /// </summary>
        public class FillColorPropChanged : MarkupHistoryElem
        {
            public ColorTypeEnum oldValue;
            public ColorTypeEnum newValue;

            public FillColorPropChanged(HistoryOverView historyView, int markupIndex,
                ColorTypeEnum oldValue, ColorTypeEnum newValue) : base(historyView, markupIndex)
            {
                this.oldValue = oldValue;
                this.newValue = newValue;
            }

            public override void Undo(IHistoryUndoRedoHandler man)
            {
                man.Undo_MarkupFillColorPropChanged(this);
            }

            public override void Redo(IHistoryUndoRedoHandler man)
            {
                man.Redo_MarkupFillColorPropChanged(this);
            }
        }

        /// <summary>
        /// Opacity change between enum values; discrete, so it never merges.
        /// </summary>
        public class OpacityPropChanged : MarkupHistoryElem
        {
            public OpacityTypeEnum oldValue;
            public OpacityTypeEnum newValue;

            public OpacityPropChanged(HistoryOverView historyView, int markupIndex,
                OpacityTypeEnum oldValue, OpacityTypeEnum newValue) : base(historyView, markupIndex)
            {
                this.oldValue = oldValue;
                this.newValue = newValue;
            }

            public override void Undo(IHistoryUndoRedoHandler man)
            {
                man.Undo_MarkupOpacityPropChanged(this);
            }

            public override void Redo(IHistoryUndoRedoHandler man)
            {
                man.Redo_MarkupOpacityPropChanged(this);
            }
        }

        /// <summary>
        /// Arrowhead change at the start of a line; its twin below covers the end.
        /// </summary>
        public class ArrowStartPropChanged : MarkupHistoryElem
        {
            public ArrowheadTypeEnum oldValue;
            public ArrowheadTypeEnum newValue;

            public ArrowStartPropChanged(HistoryOverView historyView, int markupIndex,
                ArrowheadTypeEnum oldValue, ArrowheadTypeEnum newValue) : base(historyView, markupIndex)
            {
                this.oldValue = oldValue;
                this.newValue = newValue;
            }

            public override void Undo(IHistoryUndoRedoHandler man)
            {
                man.Undo_MarkupArrowStartPropChanged(this);
            }

            public override void Redo(IHistoryUndoRedoHandler man)
            {
                man.Redo_MarkupArrowStartPropChanged(this);
            }
        }

        public class ArrowEndPropChanged : MarkupHistoryElem
        {
            public ArrowheadTypeEnum oldValue;
            public ArrowheadTypeEnum newValue;

            public ArrowEndPropChanged(HistoryOverView historyView, int markupIndex,
                ArrowheadTypeEnum oldValue, ArrowheadTypeEnum newValue) : base(historyView, markupIndex)
            {
                this.oldValue = oldValue;
                this.newValue = newValue;
            }

            public override void Undo(IHistoryUndoRedoHandler man)
            {
                man.Undo_MarkupArrowEndPropChanged(this);
            }

            public override void Redo(IHistoryUndoRedoHandler man)
            {
                man.Redo_MarkupArrowEndPropChanged(this);
            }
        }

        public class StampColorPropChanged : MarkupHistoryElem
        {
            public ColorTypeEnum oldValue;
            public ColorTypeEnum newValue;

            public StampColorPropChanged(HistoryOverView historyView, int markupIndex,
                ColorTypeEnum oldValue, ColorTypeEnum newValue) : base(historyView, markupIndex)
            {
                this.oldValue = oldValue;
                this.newValue = newValue;
            }

            public override void Undo(IHistoryUndoRedoHandler man)
            {
                man.Undo_StampColorPropChanged(this);
            }

            public override void Redo(IHistoryUndoRedoHandler man)
            {
                man.Redo_StampColorPropChanged(this);
            }
        }

        /// <summary>
        /// Continuous stamp size entry; the flag is set before the values, which makes no
        /// difference to the result.
        /// </summary>
        public class StampSizePropChanged : MarkupHistoryElem
        {
            public float oldValue;
            public float newValue;

            public StampSizePropChanged(HistoryOverView historyView, int markupIndex,
                float oldValue, float newValue) : base(historyView, markupIndex)
            {
                this.changesCanBeContinious = true;
                this.oldValue = oldValue;
                this.newValue = newValue;
            }

            public override void Undo(IHistoryUndoRedoHandler man)
            {
                man.Undo_StampSizePropChanged(this);
            }

            public override void Redo(IHistoryUndoRedoHandler man)
            {
                man.Redo_StampSizePropChanged(this);
            }

            /// <summary>
            /// Example: 1.0 to 1.5, then 1.5 to 2.0 within the window, becomes one entry from 1.0
            /// to 2.0.
            /// </summary>
            public override void UpdateFrom(IHistoryElem fromData)
            {
                base.UpdateFrom(fromData);
                var stampSizeChanged = fromData as StampSizePropChanged;
                if (stampSizeChanged != null)
                {
                    newValue = stampSizeChanged.newValue;
                }
            }
        }

        /// <summary>
        /// Continuous pin size entry; merging keeps the first oldValue and the latest newValue.
        /// </summary>
        public class RegularPinSizePropChanged : MarkupHistoryElem
        {
            public float oldValue;
            public float newValue;

            public RegularPinSizePropChanged(HistoryOverView historyView, int markupIndex,
                float oldValue, float newValue) : base(historyView, markupIndex)
            {
                this.changesCanBeContinious = true;
                this.oldValue = oldValue;
                this.newValue = newValue;
            }

            public override void Undo(IHistoryUndoRedoHandler man)
            {
                man.Undo_RegularPinSizePropChanged(this);
            }

            public override void Redo(IHistoryUndoRedoHandler man)
            {
                man.Redo_RegularPinSizePropChanged(this);
            }

            public override void UpdateFrom(IHistoryElem fromData)
            {
                base.UpdateFrom(fromData);
                var regularPinSizeChanged = fromData as RegularPinSizePropChanged;
                if (regularPinSizeChanged != null)
                {
                    newValue = regularPinSizeChanged.newValue;
                }
            }
        }

        /// <summary>
        /// Visibility toggles are discrete, so each one is a separate step.
        /// </summary>
        public class StampVisibilityPropChanged : MarkupHistoryElem
        {
            public bool oldValue;
            public bool newValue;

            public StampVisibilityPropChanged(HistoryOverView historyView, int markupIndex,
                bool oldValue, bool newValue) : base(historyView, markupIndex)
            {
                this.oldValue = oldValue;
                this.newValue = newValue;
            }

            public override void Undo(IHistoryUndoRedoHandler man)
            {
                man.Undo_StampVisibilityPropChanged(this);
            }

            public override void Redo(IHistoryUndoRedoHandler man)
            {
                man.Redo_StampVisibilityPropChanged(this);
            }
        }
        public class RegularPinVisibilityPropChanged : MarkupHistoryElem
        {
            public bool oldValue;
            public bool newValue;

            public RegularPinVisibilityPropChanged(HistoryOverView historyView, int markupIndex,
                bool oldValue, bool newValue) : base(historyView, markupIndex)
            {
                this.oldValue = oldValue;
                this.newValue = newValue;
            }

            public override void Undo(IHistoryUndoRedoHandler man)
            {
                man.Undo_RegularPinVisibilityPropChanged(this);
            }

            public override void Redo(IHistoryUndoRedoHandler man)
            {
                man.Redo_RegularPinVisibilityPropChanged(this);
            }
        }

        public class CalloutBorderVisibilityPropChanged : MarkupHistoryElem
        {
            public bool oldValue;
            public bool newValue;

            public CalloutBorderVisibilityPropChanged(HistoryOverView historyView, int markupIndex,
                bool oldValue, bool newValue) : base(historyView, markupIndex)
            {
                this.oldValue = oldValue;
                this.newValue = newValue;
            }

            public override void Undo(IHistoryUndoRedoHandler man)
            {
                man.Undo_CalloutBorderVisibilityPropChanged(this);
            }

            public override void Redo(IHistoryUndoRedoHandler man)
            {
                man.Redo_CalloutBorderVisibilityPropChanged(this);
            }
        }

		/// <summary>
		/// Keeps oldMarkupIndex next to the inherited markupIndex, so the handler has both indexes
		/// when it replays the order change.
		/// </summary>
		public class MarkupOrderChanged : MarkupHistoryElem
		{
            public int oldMarkupIndex;
			public MarkupOrderChanged(HistoryOverView historyView, int markupIndex,
				int oldMarkupIndex) : base(historyView, markupIndex)
			{
                this.oldMarkupIndex = oldMarkupIndex;
			}

			public override void Undo(IHistoryUndoRedoHandler man)
			{
				man.Undo_MarkupOrderChanged(this);
			}

			public override void Redo(IHistoryUndoRedoHandler man)
			{
				man.Redo_MarkupOrderChanged(this);
			}
		}

		/// <summary>
		/// Contract for every history entry. time and changesCanBeContinious drive merging in
		/// AddHistory, historyOverView drives view switching in Undo and Redo, and Clear is called
		/// when an entry is dropped from a stack.
		/// </summary>
		public interface IHistoryElem
        {
            /// <summary>
            /// view where the actioon was created
            /// </summary>
            HistoryOverView historyOverView { get; }

            DateTime time { get; }

            bool changesCanBeContinious { get; }

            void UpdateFrom(IHistoryElem fromData);

            void Undo(IHistoryUndoRedoHandler man);

            void Redo(IHistoryUndoRedoHandler man);

            void Clear();
        }
    }
}
