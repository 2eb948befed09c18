/*
 * Forwards input to every active registered consumer, in an order set by interactions. Each
 * consumer is wrapped in a ConsumerInteracted that holds a priority stamp from a counter that only
 * goes up. Registering, or an interaction reported back through Consumer_OnInteracted, gives the
 * consumer a new stamp and re-sorts the list with InteractableConsumersCompaper.
 */
using System;
using System.Collections.Generic;

namespace input2.tools
{
    public class ConsumersQueueOrederedByInteractions : IConsumer
    {
        /// <summary>
        /// Starts at 0, so the first stamp is 1 and each later stamp is larger.
        /// </summary>
        long priority = 0;
        string logPrefix;
        InteractableConsumersCompaper comparer;
        List<ConsumerInteracted> consumersData = new List<ConsumerInteracted>();
        List<ConsumerInteracted> currentUpdateList = new List<ConsumerInteracted>();

        public ConsumersQueueOrederedByInteractions(string logPrefix)
        {
            this.logPrefix = logPrefix;
            comparer = new InteractableConsumersCompaper();
        }

        /// <summary>
        /// Pre-increment: every read returns a new, larger value, so reading this property changes
        /// the counter.
        /// </summary>
        long GetNextPriority => (++priority);

        public void Register(IInteractableConsumer consumer)
        {
            if (consumer != null)
            {
                // Consumer_OnInteracted is handed to the wrapper, and Subscribe is called before
                // the consumer is listed; Unregister undoes this with Unsubscribe.
                var data = new ConsumerInteracted(consumer, GetNextPriority, Consumer_OnInteracted);
                data.Subscribe();
                consumersData.Add(data);
                Sort();
            }
        }

        public void Unregister(IInteractableConsumer consumer)
        {
            // Only the first match is removed, so a consumer registered twice keeps its other
            // entry.
            var index = consumersData.FindIndex(c => c.consumer == consumer);
            if (index >= 0)
            {
                consumersData[index].Unsubscribe();
                consumersData.RemoveAt(index);
            }
        }

        public void Consume(IReusableData inputData)
        {
            currentUpdateList.Clear();
            // Consume walks a snapshot, so a re-sort or an unregister during the loop takes effect
            // on the next call.
            currentUpdateList.AddRange(consumersData);
            foreach (var data in currentUpdateList)
            {
                if (data.consumer.IsActive)
                {
                    data.consumer.Consume(inputData);
                }
            }
        }

        void Consumer_OnInteracted(IInteractableConsumer consumer)
        {
            var index = consumersData.FindIndex(c => c.consumer == consumer);
            if (index >= 0)
            {
                // The entry is read, given a new stamp, and stored back by index, so the list
                // holds the new priority whether ConsumerInteracted is a class or a struct.
                var data = consumersData[index];
                data.priority = GetNextPriority;
                consumersData[index] = data;
                // A re-sort during Consume changes only the order of the next call, because the
                // current one walks a snapshot.
                Sort();
            }
        }

        void Sort()
        {
            consumersData.Sort(comparer);
        }

        public void Fill(Input2Log log)
        {
            log.Add(logPrefix);
            log.AddTab();
            consumersData.ForEach(x => x.consumer.Fill(log));
            log.RemoveTab();
        }
    }
}
