/*
 * Forwards input to one consumer only: the current one while it stays active, otherwise the first
 * active consumer in registration order. The queue itself always reports active, so it can sit
 * inside other queues as an IToggleConsumer.
 */
namespace input2.tools
{
    public class ConsumersQueueFirstActive : IToggleConsumer, IConsumer
    {
        string logPrefix;
        bool logTabs;
        /// <summary>
        /// The choice sticks: it stays selected even if a consumer registered earlier becomes
        /// active, until it goes inactive itself.
        /// </summary>
        IToggleConsumer currentConsumer;
        System.Collections.Generic.List<IToggleConsumer> consumers = new System.Collections.Generic.List<IToggleConsumer>();

        public ConsumersQueueFirstActive(string logPrefix, bool logTabs = true)
        {
            this.logPrefix = logPrefix;
            this.logTabs = logTabs;
        }

        public bool IsActive { get { return true; } }

        public void Register(IToggleConsumer consumer)
        {
            if (consumer != null)
            {
                consumers.Add(consumer);
            }
        }

        public void Consume(IReusableData inputData)
        {
            if (!IsCurrentConsumerValid())
            {
                // Find returns null when no consumer is active, and then nothing consumes on this
                // call. Example: with A inactive and B and C active, B is picked. If A later
                // becomes active, B keeps the input until B goes inactive, and then A is found
                // first.
                currentConsumer = consumers.Find(c => c.IsActive);
            }
            // The second check covers the null case and asks the found consumer's IsActive again.
            if (IsCurrentConsumerValid())
            {
                currentConsumer.Consume(inputData);
            }
        }

        private bool IsCurrentConsumerValid()
        {
            return (currentConsumer != null && currentConsumer.IsActive);
        }

        public void Fill(Input2Log log)
        {
            log.Add(logPrefix);
            if (logTabs)
            {
                log.AddTab();
            }
            consumers.ForEach(x => x.Fill(log));
            if (logTabs)
            {
                log.RemoveTab();
            }
        }
    }
}
