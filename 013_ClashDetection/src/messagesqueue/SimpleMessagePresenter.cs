/*
 * Presents a plain message whose text and source are localized from the message data.
 */
using aux;

namespace messagesqueue
{
	public class SimpleMessagePresenter : BaseMessagePresenter<SimpleMessage, SimpleMessageView>
	{
		public SimpleMessagePresenter(SimpleMessage data, SimpleMessageView prefab) : 
			base(data, prefab)
		{
		}

		protected override string GetLabelText()
		{
            string formatString = UserText.GetLocalizedString(data.MessageFormat);
            // With no arguments, the localized text is returned as it stands, so braces in it are
            // never parsed by string.Format, which would throw on unmatched braces.
            if (data.FormatArgs == null || data.FormatArgs.Length == 0)
                return formatString;

            return string.Format(formatString, data.FormatArgs);
        }

        protected override string GetSourceText()
        {
            return UserText.GetLocalizedString(data.Source);
        }
    }
}
