/*
 * Small value types describe a grabbed markup handle: which handle it is, the cursor to show over
 * it, and its position. HandleIndex splits handles by sign, so a negative value means the move
 * handle and zero or above means a normal handle.
 */
namespace markup
{
    using aux;
    using UnityEngine;

    public struct HandleData
    {
        public HandleIndex index;
        public CursorManager.CURSOR cursor;
        public Vector2 pos;

        public HandleData(HandleIndex index, CursorManager.CURSOR cursor, Vector2 pos)
        {
            this.index = index;
            this.cursor = cursor;
            this.pos = pos;
        }
    }

    public struct HandleIndex
    {
        public int val;

        public bool isMove
        {
            get
            {
                return val < 0;
            }
        }

        public bool isNormal
        {
            get
            {
                return val >= 0;
            }
        }

        public HandleIndex(int val)
        {
            this.val = val;
        }
    }
}
