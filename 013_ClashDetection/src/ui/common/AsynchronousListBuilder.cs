/*
 * List builder whose build runs on a WorkersQueue worker; a non-null BuildWorker means a build is
 * in progress, and assigning it calls BuildStarted or BuildStoped.
 */
using vim;

namespace ui.common {
    public abstract class AsynchronousListBuilder : ListBuilder {

        private vim.WorkersQueue.Worker _buildWorker;
        public vim.WorkersQueue.Worker BuildWorker {
            get {
                return _buildWorker;
            }
            // A new worker gets EndWork subscribed, so its end clears the property, which in turn
            // calls BuildStoped.
            protected set {
                if (_buildWorker == value)
                    return;

                _buildWorker = value;
                if (_buildWorker != null) {
                    _buildWorker.OnEnded += EndWork;
                    BuildStarted();
                } else {
                    BuildStoped();
                }
            }
        }

        private void EndWork(WorkersQueue.Worker worker) {
            // Stale workers, such as one already cancelled and replaced by null, are ignored.
            if (BuildWorker != worker) {
                return;
            }

            BuildWorker.OnEnded -= EndWork;
            BuildWorker = null;
        }

        protected abstract void BuildInternal();

        /// <summary>
        /// Does nothing while a build runs, so repeated calls do not start a second build.
        /// </summary>
        public override void Build() {
            if (BuildWorker != null)
                return;

            BuildInternal();
        }

        /// <summary>
        /// Clearing the property calls BuildStoped; the cancelled worker's later OnEnded is ignored
        /// by EndWork.
        /// </summary>
        public override void CancelBuilding() {
            if (BuildWorker == null)
                return;

            UnityEngine.Debug.Log("------------\n" + this + " has been canceled");
            BuildWorker.cancel();
            BuildWorker = null;
        }
    }

}
