/*
 * Turns a plain IConsumer into an IToggleConsumer by pairing it with an optional activity check.
 * Consume and Fill pass straight through to it.
 */
using System;
using UnityEngine;

namespace input2.tools
{
    public class ConsumerWrapper : IToggleConsumer, IConsumer
    {
        private IConsumer consumer;
        private Func<bool> IsActive;

        public ConsumerWrapper(IConsumer consumer, Func<bool> isActive = null)
        {
            this.consumer = consumer;
            // A null check means the wrapper is always active.
            this.IsActive = isActive;
            if (consumer == null)
            {
                Debug.LogError("null consumer not supported");
            }
        }

        /// <summary>
        /// An explicit interface implementation is needed because the private Func field is also
        /// named IsActive; the property can be reached only through IToggleConsumer.
        /// </summary>
        bool IToggleConsumer.IsActive
        {
            get
            {
                return IsActive == null || IsActive();
            }
        }

        void IConsumer.Consume(IReusableData inputData)
        {
            consumer.Consume(inputData);
        }

        void IConsumer.Fill(Input2Log log)
        {
            consumer.Fill(log);
        }
    }
}
