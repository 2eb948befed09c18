/*
 * A consumer built from three delegates: one for the activity check, one to consume and one to
 * log; any of them may be null.
 */
using System;

namespace input2.tools
{
    public class CutomConsumer : IToggleConsumer, IConsumer
    {
        Func<bool> isActive;
        Action<IReusableData> consumeAction;
        Action<Input2Log> fillAction;

        public CutomConsumer(Func<bool> isActive, Action<IReusableData> consumeAction, Action<Input2Log> fillAction)
        {
            this.isActive = isActive;
            this.consumeAction = consumeAction;
            this.fillAction = fillAction;
        }

        /// <summary>
        /// A null check counts as always active.
        /// </summary>
        public bool IsActive => isActive == null || isActive();

        public void Consume(IReusableData inputData)
        {
            // A null action makes Consume, and likewise Fill, do nothing.
            if (consumeAction != null)
            {
                consumeAction(inputData);
            }
        }

        public void Fill(Input2Log log)
        {
            if (fillAction != null)
            {
                fillAction(log);
            }
        }
    }
}
