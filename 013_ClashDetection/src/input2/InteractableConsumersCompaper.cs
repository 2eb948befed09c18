/*
 * Sorts ConsumerInteracted items by descending priority, since y is compared to x.
 */
using System.Collections;
using System.Collections.Generic;

namespace input2 {
    public class InteractableConsumersCompaper : IComparer<ConsumerInteracted> {
        public int Compare(ConsumerInteracted x, ConsumerInteracted y) {
            return y.priority.CompareTo(x.priority);
        }
    }
}
