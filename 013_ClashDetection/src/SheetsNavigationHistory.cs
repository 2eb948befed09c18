/*
 * Keeps a back/forward trail of visited sheet positions as a linked list with a cursor. Push
 * appends after the cursor and cuts any entries ahead of it. GoBack and GoForward move the cursor
 * and drop entries whose sheet the caller's validator rejects, while the Peek and Can methods look
 * at neighbours without moving. IgnorePush lets callers move through history without recording the
 * moves.
 */
using System.Collections.Generic;

public class SheetsNavigationHistory
{
    public bool IgnorePush { get; set; }
        
    /// <summary>
    /// Null while the history is empty; otherwise it points at a node in history.
    /// </summary>
    private LinkedListNode<State> currentPosition;
    private readonly LinkedList<State> history = new LinkedList<State>();
    /// <summary>
    /// The oldest entry is dropped at this count, but only when pushing at the end of the list.
    /// </summary>
    private const int MaxSize = 1000;

    public void Clear()
    {
        currentPosition = null;
        history.Clear();
    }

    /// <summary>
    /// Counts nodes from the cursor back to the first, inclusive: with the cursor on the third node
    /// the result is 3, whatever lies ahead of it.
    /// </summary>
    public int GetStackCount()
    {
        if (null == currentPosition)
        {
            return 0;
        }

        int count = 0;

        var node = currentPosition;
        do
        {
            node = node.Previous;
            ++count;
        }
        while (null != node);

        return count;
    }

    /// <summary>
    /// zoom is not kept, since State holds only the sheet and position.
    /// </summary>
    public void Push(string sheetUUID, UnityEngine.Rect? position, float zoom = 0f)
    {
        if (IgnorePush)
        {
            return;
        }

        if (null != currentPosition)
        {
            var currentState = currentPosition.Value;
            // A push that repeats the current sheet and position is ignored; two null positions
            // compare equal.
            if (currentState.SheetUUID == sheetUUID && position.Equals(currentState.Position))
            {
                return;
            }

            // Pushing from the middle removes every entry after the cursor before appending, so
            // forward history is lost.
            if (null != currentPosition.Next)
            {
                var nodeToRemove = currentPosition.Next;
                while (null != nodeToRemove)
                {
                    var temporaryNode = nodeToRemove.Next;
                    history.Remove(nodeToRemove);

                    nodeToRemove = temporaryNode;
                }
            }
            else
            {
                if (history.Count == MaxSize)
                {
                    history.RemoveFirst();
                }
            }
        }
        currentPosition = history.AddLast(new State(sheetUUID, position));
    }

    /// <summary>
    /// Walks backwards, removing each entry whose sheet fails validation, until it finds a valid
    /// one and moves the cursor there. If none is valid, the cursor stays where it was, the invalid
    /// entries are already gone, and null is returned.
    /// </summary>
    public State? GoBack(System.Func<string, bool> validationByUUID)
    {
        if (null == currentPosition)
        {
            return null;
        }

        var previousValidNode = currentPosition.Previous;

        while (null != previousValidNode)
        {
            if (validationByUUID(previousValidNode.Value.SheetUUID))
            {
                break;
            }

            var nodeToRemove = previousValidNode;
            previousValidNode = previousValidNode.Previous;

            history.Remove(nodeToRemove);
        }

        if (null != previousValidNode)
        {
            currentPosition = previousValidNode;
            return previousValidNode.Value;
        }

        return null;
    }

    /// <summary>
    /// Same as GoBack, but toward newer entries.
    /// </summary>
    public State? GoForward(System.Func<string, bool> validationByUUID)
    {
        if (null == currentPosition)
        {
            return null;
        }

        var previousValidNode = currentPosition.Next;

        while (null != previousValidNode)
        {
            if (validationByUUID(previousValidNode.Value.SheetUUID))
            {
                break;
            }
            var nodeToRemove = previousValidNode;
            previousValidNode = previousValidNode.Next;

            history.Remove(nodeToRemove);
        }

        if (null != previousValidNode)
        {
            currentPosition = previousValidNode;
            return previousValidNode.Value;
        }

        return null;
    }

    /// <summary>
    /// Unlike GoBack, peeking neither validates nor removes anything.
    /// </summary>
    public State? PeekBack()
    {
        if (CanGoBack())
        {
            return currentPosition.Previous.Value;
        }
        return null;
    }

    public State? PeekForward()
    {
        if (CanGoForward())
        {
            return currentPosition.Next.Value;
        }
        return null;
    }

    public bool CanGoBack()
    {
        return null != currentPosition && null != currentPosition.Previous;
    }

    public bool CanGoForward()
    {
        return null != currentPosition && null != currentPosition.Next;
    }

    public struct State
    {
        public string SheetUUID { get; private set; }
        public UnityEngine.Rect? Position { get; private set; }

        public State(string sheetUUID, UnityEngine.Rect? position) : this()
        {
            SheetUUID = sheetUUID;
            Position = position;
        }
    }
}
