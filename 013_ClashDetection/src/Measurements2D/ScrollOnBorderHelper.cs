/*
 * Computes a scroll direction once the mouse leaves an inner screen area. That area's margins come
 * from a size for each side, scaled by the UI scale, plus the width of the scroll band. The area
 * is cached and rebuilt only when the screen size or the UI scale changes.
 */
using aux;
using UnityEngine;

namespace Measurements2D
{
    public class ScrollOnBorderHelper
    {
        public const float REFRESH_RENDER_TIMER = 1.5f;

        private int left;
        private int right;
        private int top;
        private int bot;
        private int scrollSize;
        private Vector2Int lastScreenSize;
        /// <summary>
        /// Each margin is in pixels: for left 10, UI scale 1.5 and scrollSize 20, round(15) + 20
        /// gives 35.
        /// </summary>
        private int offsetLeft => Mathf.RoundToInt(left * UnityHelpers.ui3Scale) + scrollSize;
        private int offsetRight => Mathf.RoundToInt(right * UnityHelpers.ui3Scale) + scrollSize;
        private int offsetTop => Mathf.RoundToInt(top * UnityHelpers.ui3Scale) + scrollSize;
        private int offsetBot => Mathf.RoundToInt(bot * UnityHelpers.ui3Scale) + scrollSize;
        private RectInt workArea;
        private float lastUIScale;
        /// <summary>
        /// This weights how far past the edge the mouse is.
        /// </summary>
        private float dirrectionScale = 2f;

        public ScrollOnBorderHelper(int l, int r, int t, int b, int scrollSize)
        {
            this.left = l;
            this.right = r;
            this.top = t;
            this.bot = b;
            this.scrollSize = scrollSize;
        }

        /// <summary>
        /// Each axis stays 0 inside the area. Past an edge the value starts near ±1 and grows with
        /// distance: with xMin 35, scrollSize 20 and mouse x 25, v is -0.5 and dir.x is -1 - 1 =
        /// -2.
        /// </summary>
        public Vector2 GetDir(Vector2 mouse)
            {
                RectInt area = GetNotScrollArea();
                Vector2 dir = Vector2.zero;
                if (area.xMin > mouse.x)
                {
                    float v = (mouse.x - area.xMin) / scrollSize;
                    dir.x = -1 + v * dirrectionScale;
                }

                if (area.xMax < mouse.x)
                {
                    float v = (mouse.x - area.xMax) / scrollSize;
                    dir.x = 1 + v * dirrectionScale;
                }

                if (area.yMin > mouse.y)
                {
                    float v = (mouse.y - area.yMin) / scrollSize;
                    dir.y = -1 + v * dirrectionScale;
                }

                if (area.yMax < mouse.y)
                {
                    float v = (mouse.y - area.yMax) / scrollSize;
                    dir.y = 1 + v * dirrectionScale;
                }

                return dir;
            }

            private RectInt GetNotScrollArea()
            {
                Vector2Int newScreenSize = new Vector2Int(Screen.width, Screen.height);
                // lastScreenSize starts at zero, so the first call builds the area.
                if (newScreenSize != lastScreenSize || UnityHelpers.ui3Scale != lastUIScale)
                {
                    // The rectangle starts at the left and bottom margins, and its size subtracts
                    // both margins on each axis; for example, a width of 1920 with margins of 35
                    // and 35 gives 1850.
                    this.workArea = new RectInt(offsetLeft, 
                        offsetBot, 
                        newScreenSize.x - offsetRight - offsetLeft,
                        newScreenSize.y - offsetTop - offsetBot);
                    lastScreenSize = newScreenSize;
                    lastUIScale = UnityHelpers.ui3Scale;
                }
                
                return this.workArea;
            }
    }
}
