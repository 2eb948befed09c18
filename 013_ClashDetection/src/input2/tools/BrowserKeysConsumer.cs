/*
 * Input consumer that raises HandleBack or HandleForward when the browser back or forward key is
 * down.
 */
using System;

namespace input2.tools
{
    public class BrowserKeysConsumer : IConsumer
    {
        public event Action HandleBack;
        public event Action HandleForward;

        public void Consume(IReusableData inputData)
        {
            // Both keys are consumed on every call, even when only one fires; if both are down,
            // only HandleBack is raised.
            KeyPress back = inputData.ConsumeBrowserBack();
            KeyPress forward = inputData.ConsumeBrowserForward();

            if (back.isDown)
            {
                HandleBack?.Invoke();
            }
            else if (forward.isDown)
            {
                HandleForward?.Invoke();
            }
        }

        public void Fill(Input2Log log)
        {
            log.AddTab();
            log.Add("Browser Keys Consumer");
            log.RemoveTab();
        }
    }
}
