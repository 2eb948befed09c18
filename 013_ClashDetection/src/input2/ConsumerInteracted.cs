using System;

namespace input2 {
    /// <summary>
    /// A consumer in a queue ordered by interactions, with its priority: each interaction of the
    /// consumer is reported to the queue, which gives it a higher priority.
    /// </summary>
    public class ConsumerInteracted {
        public IInteractableConsumer consumer { get; private set; }
        public long priority;

        private readonly Action<IInteractableConsumer> onInteracted;

        public ConsumerInteracted(IInteractableConsumer consumer, long priority, Action<IInteractableConsumer> onInteracted) {
            this.consumer = consumer;
            this.priority = priority;
            this.onInteracted = onInteracted;
        }

        public void Subscribe() {
            consumer.OnInteracted += HandleInteracted;
        }

        public void Unsubscribe() {
            consumer.OnInteracted -= HandleInteracted;
        }

        private void HandleInteracted() {
            onInteracted(consumer);
        }
    }
}
