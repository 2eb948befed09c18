/*
 * Marker-error message view that adds nothing to BaseMessageView.
 */
namespace messagesqueue
{
    public class MarkerErrorMessageView : BaseMessageView
    {

    }
}
