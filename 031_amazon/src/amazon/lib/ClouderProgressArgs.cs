/*
 * Tracks progress as a tree of nodes whose values run from 0 to 1. A root is built with no parent
 * and clears both cancel flags, and Child adds a node that owns Scale of its parent's range,
 * starting at the parent's current Value. Increment and SetValue change one node and pass the
 * change up the parent chain. Only the root checks for cancellation and raises the UI progress
 * event, and it is throttled by threshold.
 */
namespace amazon.lib {
	using System;
	using System.Globalization;

	public class ClouderProgressArgs : EventArgs {
		public static event Action OnDoCancel;
		static         bool        canceled;

		/// <summary>
		/// This flag is static, so it is shared by every tree. Setting it true fires OnDoCancel,
		/// and the next root update then throws UserCancelException from CheckCancel.
		/// </summary>
		public static bool Canceled {
			get {
				return canceled;
			}
			set {
				canceled = value;
				if ( canceled ) {
					Log.Write("Cancelling...");
					if ( OnDoCancel != null )
						OnDoCancel();
				}
			}
		}

		void CheckCancel() {
			if( Canceled || WebStorage.ClientFactory.SyncCanceled ) {
				throw new RevisionControl.UserCancelException();
			}
		}

		public const float MaxValue = 0.99f;
		float              start;
		ClouderProgressArgs     parent;
		ClouderProgressArgs     root;
		public Counter     counter;

		internal float Scale { get; private set; }
		public float SizeRatio { get; private set; }
		public float Value { get; private set; }
		public string Message { get; private set; }

		/// <summary>
		/// Starting at -1 makes the first root update always differ from Value by more than
		/// threshold.
		/// </summary>
		float lastProgressValue = -1;

		public long ToUncompressedSize(long bytes) { return (long)(SizeRatio * bytes); }

		/// <summary>
		/// An attached counter is flushed once it expires, or is disposed and dropped once Value
		/// reaches MaxValue. Either way a forced zero step refreshes the UI, and returning true
		/// tells the caller that this refresh already happened.
		/// </summary>
		bool checkCounter() {
			if( counter != null ) {
				counter.Completed = Value >= MaxValue;
				if( counter.Completed || counter.IsExpired(2000) ) {
					bool logProgress = ralveto.Utils.GlobalConfig.HasLogFlags(ralveto.Utils.GlobalConfig.LogFlag.PROGRESS);
					if( counter.Completed ) {
						if( logProgress )
							Log.Write("counter.Dispose");
						counter.Dispose();
						counter = null;
					} else {
						if( logProgress )
							Log.Write("counter.Flush");
						counter.Flush();
					}
					increment(0, null, true, false);
					return true;
				}
			}
			return false;
		}

		/// <summary>
		/// The root skips a UI update until Value has moved more than this since the last one. For
		/// example, going from 0.400 to 0.404 raises nothing; forceUpdateUI overrides the check.
		/// </summary>
		public static float threshold = 0.005f;
		void tryUpdateUIProgress(ClouderProgressArgs initiator, bool forceUpdateUI) {
			if( this == root ) {
				CheckCancel();
				if( forceUpdateUI || Math.Abs(lastProgressValue - Value) > threshold ) {
					lastProgressValue = Value;
					RevisionControl.RaiseProgress(root, initiator != null ? initiator.Message : null);
				}
			}
		}

		object thisLock = new object();

		public void Increment(float inc, ClouderProgressArgs initiator = null, bool forceUpdateUI = false) {
			increment(inc, initiator, forceUpdateUI, true);
		}

		/// <summary>
		/// The step is clamped so Value never passes 1: Value 0.9 with inc 0.3 becomes inc 0.1, and
		/// a parent with Scale 0.5 then gets 0.05. The parent's lock is taken while this one is
		/// held, so locks nest from child to root.
		/// </summary>
		void increment(float inc, ClouderProgressArgs initiator, bool forceUpdateUI, bool bCheckCounter) {
			lock( thisLock ) {
				var newVal = Value + inc;
				if( newVal > 1 ) {
					newVal = 1;
					inc = newVal - Value;
				}
				if( !forceUpdateUI || inc != 0 ) {
					if( ralveto.Utils.GlobalConfig.HasLogFlags(ralveto.Utils.GlobalConfig.LogFlag.PROGRESS) )
					{
						Log.Write("inc progress {0}->{1} : '{2}'", 
						          Value.ToString("f03", CultureInfo.InvariantCulture.NumberFormat),
						          newVal.ToString("f03", CultureInfo.InvariantCulture.NumberFormat), getHierMessage());
					}
				}

				if( parent != null ) {
					// This node is passed as initiator unless the caller's initiator has a
					// message, so the root's event carries that message.
					parent.increment(Scale * inc, (initiator == null || string.IsNullOrEmpty(initiator.Message)) ? this : initiator, forceUpdateUI, true);
				}
				Value += inc;
				if( Value > 1 )
					Value = 1;

				if( bCheckCounter && checkCounter() ) {
					return;
				}

				tryUpdateUIProgress(initiator, forceUpdateUI);
			}
		}

		internal void Reset() {
			Value = 0;
			lastProgressValue = -1;
		}

		public ClouderProgressArgs(string message, ClouderProgressArgs parent = null, float start = 0, float scale = 1, float sizeRatio = 1) {
			if( parent == null ) {
				ClouderProgressArgs.Canceled = false;
				WebStorage.ClientFactory.SyncCanceled = false;
			}
				
			this.parent = parent;
			this.start = start;
			this.root = parent != null ? parent.root : this;
			this.Scale = scale;
			this.SizeRatio = sizeRatio;
			this.Message = message;
			
			if( ralveto.Utils.GlobalConfig.HasLogFlags(ralveto.Utils.GlobalConfig.LogFlag.PROGRESS) )
			{
				Log.Write("New ClouderProgressArgs {0}", getHierMessage());
			}
			
			Reset();
			// The update is forced so that a new root raises the event at once. For a child this
			// does nothing, because only the root updates the UI.
			tryUpdateUIProgress(null, true);
		}

		public ClouderProgressArgs Child(float scale, string message = null, float sizeRatio = 1) {
			return new ClouderProgressArgs(message, this, Value, scale, sizeRatio);
		}

		public void SetValue(float val, ClouderProgressArgs initiator = null, bool forceUpdateUI = false) {
			// Only forward moves are applied. An equal or lower value is logged and ignored, and
			// this check runs before the lock is taken.
			if( Value >= val ) {
				if( ralveto.Utils.GlobalConfig.HasLogFlags(ralveto.Utils.GlobalConfig.LogFlag.PROGRESS) )
				{
					Log.Write("progress not set: newVal[{1}] < val[{0}] : '{2}'",
					          Value.ToString("f03", CultureInfo.InvariantCulture.NumberFormat),
					          val.ToString("f03", CultureInfo.InvariantCulture.NumberFormat), getHierMessage());
				}
				return;
			}
			lock( thisLock ) {
				if( ralveto.Utils.GlobalConfig.HasLogFlags(ralveto.Utils.GlobalConfig.LogFlag.PROGRESS) )
				{
					Log.Write("progress set {0}->{1} : '{2}'",
					          Value.ToString("f03", CultureInfo.InvariantCulture.NumberFormat),
					          val.ToString("f03", CultureInfo.InvariantCulture.NumberFormat), getHierMessage());
				}
				Value = val;
				checkCounter();
				if( Value > 1 )
					Value = 1;
				if( parent != null ) {
					// The child's value is mapped into its slice of the parent: start 0.2, Scale
					// 0.5 and Value 0.6 give the parent 0.5. forceUpdateUI is not passed up.
					parent.SetValue((start + (Value * Scale)), (initiator == null || string.IsNullOrEmpty(initiator.Message)) ? this : initiator);
				}
				
				tryUpdateUIProgress(initiator, forceUpdateUI);
			}
		}

		public override string ToString() {
			return Value.ToString(CultureInfo.CurrentCulture);
		}
		
		string getHierMessage() {
			return string.Format("{0}.{1}", parent != null ? parent.Message : "root", Message);
		}
	}
}
