// New in the build: the part of Area.HotKeyWrapper that IHotKeyAction asks for (HotkeysController ranks by it).
namespace ui.common
{
    public partial class Area
    {
        partial class HotKeyWrapper
        {
            /// <summary>
            /// The area drawn on the higher layer wins, as LayoutManager ranks the clicks it queues.
            /// </summary>
            public int Priority
            {
                get { return iGUIHelper.Layer(holder); }
            }
        }
    }
}
