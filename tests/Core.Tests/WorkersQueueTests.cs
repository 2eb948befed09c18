/*
 * Queues two jobs with WorkersQueue.BeginWork, cancels the first directly and the rest with
 * CancelAll, and checks each worker's state and that each job's end callback ran with canceled
 * true.
 */
using vim;
using Xunit;

namespace Core.Tests
{
    // The main-thread work queue: cancelling work that waits in the queue, as the program does at exit.
    public class WorkersQueueTests
    {
        class Job : WorkersQueue.Work
        {
            /// <summary>
            /// Stays null until end runs, so the asserts can tell a missing call apart from a call
            /// with false.
            /// </summary>
            public bool? EndedCanceled;
            public override void end(bool canceled) { EndedCanceled = canceled; }
        }

        [Fact]
        public void CancelledWorkEndsAsCanceled()
        {
            var first = new Job();
            var second = new Job();
            var firstWorker = WorkersQueue.BeginWork(first, null);
            var secondWorker = WorkersQueue.BeginWork(second, null);

            WorkersQueue.Cancel(firstWorker);
            Assert.Equal(WorkersQueue.Worker.State.Canceled, firstWorker.state);
            Assert.True(first.EndedCanceled);

            WorkersQueue.CancelAll();
            Assert.Equal(WorkersQueue.Worker.State.Canceled, secondWorker.state);
            Assert.True(second.EndedCanceled);
        }
    }
}
