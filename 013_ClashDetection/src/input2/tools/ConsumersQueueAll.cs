/*
 * Forwards each input to every registered consumer that is active, in the order they were
 * registered, and logs all of them under a prefix.
 */
using System.Collections.Generic;

namespace input2.tools
{
    public class ConsumersQueueAll : IConsumer
    {
        string logPrefix;
        bool logTabs;

        List<IToggleConsumer> consumers = new List<IToggleConsumer>();
        /// <summary>
        /// A snapshot list, reused on each call, so a consumer can Register others during Consume
        /// without breaking the foreach; new consumers start on the next call.
        /// </summary>
        List<IToggleConsumer> currentUpdateList = new List<IToggleConsumer>();

        public ConsumersQueueAll(string logPrefix, bool logTabs = true)
        {
            this.logPrefix = logPrefix;
            this.logTabs = logTabs;
        }

        public void Register(IToggleConsumer consumer)
        {
            // Null is ignored. Duplicates are kept and would consume twice.
            if (consumer != null)
            {
                consumers.Add(consumer);
            }
        }

        public void Consume(IReusableData inputData)
        {
            currentUpdateList.Clear();
            currentUpdateList.AddRange(consumers);
            foreach (var consumer in currentUpdateList)
            {
                // Each consumer's activity is checked at its own turn, so an earlier consumer can
                // switch a later one on or off in the same pass.
                if (consumer.IsActive)
                {
                    consumer.Consume(inputData);
                }
            }
        }

        public void Fill(Input2Log log)
        {
            log.Add(logPrefix);
            if (logTabs)
            {
                log.AddTab();
            }
            // Lists every registered consumer, active or not.
            consumers.ForEach(x => x.Fill(log));
            if (logTabs)
            {
                log.RemoveTab();
            }
        }
    }
}
