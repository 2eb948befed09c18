/*
 * Collects timed usage events in memory, grouped by StatActionType, and turns them into one JSON
 * array for RevisionControl.SendStats, either on demand or at a recurring interval. Constructing a
 * Statistic makes it the static Instance used by the static Add, Send and Post, and a positive
 * interval starts recurring posts. send and post both serialize and clear under a lock on the
 * instance, then transmit outside it. send blocks, while post runs the transmission through a
 * delegate's BeginInvoke.
 */
using System;
using System.Collections.Generic;
using System.Text;

using LitJson;

using ralveto;
using vim;

namespace amazon.lib
{
    public class Statistic
    {
        private struct StatEntry
        {
            /// <summary>
            /// offset is whole seconds since the Statistic was constructed, and duration is the
            /// value passed to Add; both are rounded to integers.
            /// </summary>
            public ulong offset;
            public ulong duration;

            public Dictionary<string, string> props;
        }

        private IDictionary<StatActionType, IList<StatEntry>> statistic = new Dictionary<StatActionType, IList<StatEntry>>();

        private DateTime startTime;

        public Statistic(float interval_sec)
        {
            this.startTime = DateTime.UtcNow;
            // The most recently constructed Statistic replaces any earlier one as the target of
            // the static methods.
            Instance = this;

            if (interval_sec > 0)
                autoPostStatistic(interval_sec);
        }

        /// <summary>
        /// The callback posts and then registers itself again with the same interval, so posting
        /// keeps recurring.
        /// </summary>
        private void autoPostStatistic(float interval_sec)
        {
            vim.MainThreadActions.Add(interval_sec, () =>
            {
                post();
                autoPostStatistic(interval_sec);
            });
        }

        private void add(StatActionType type, float duration, Dictionary<string, string> props)
        {
            try
            {
                lock (this)
                {
                    var envents = statistic;

                    IList<StatEntry> actionStat;
                    if (envents.TryGetValue(type, out actionStat) == false)
                    {
                        actionStat = new List<StatEntry>();
                        envents.Add(type, actionStat);
                    }

                    // Convert.ToUInt64 rounds to the nearest integer with ties to even, so 2.5 s
                    // gives 2 and 3.7 s gives 4. A negative duration throws OverflowException,
                    // which is caught and logged, so that event is dropped.
                    var offset = (DateTime.UtcNow - this.startTime).TotalSeconds;
                    var durmS = duration;
                    var entry = new StatEntry {
                        offset = Convert.ToUInt64(offset),
                        duration = Convert.ToUInt64(Convert.ToDouble(durmS)),
                        props = props
                    };

                    actionStat.Add(entry);
                }
            }
            catch (Exception exception)
            {
                Log.Write("{0}", exception.ToString());
            }
        }

        private bool IsStatisticEmpty { get { return this.statistic.Count == 0; } }

        /// <summary>
        /// Writes one object per entry with id, offset and event_properties, with every value
        /// written as a string. Props are copied before duration is added, so the stored dictionary
        /// is untouched. If props already holds a duration key, the Add call throws and the whole
        /// result becomes an empty string.
        /// </summary>
        private string SerializeStatistic()
        {
            try
            {
                var resp = new StringBuilder();
                var writer = new JsonWriter(resp) { PrettyPrint = true };

                writer.WriteArrayStart();
                foreach (var eventStats in statistic)
                {
                    if (eventStats.Value == null || eventStats.Value.Count == 0)
                        continue;

                    var eventName = eventStats.Key;

                    foreach (var entry in eventStats.Value)
                    {
                        writer.WriteObjectStart();

                        writer.WritePropertyName("id");
                        writer.Write(eventName.ToString());                       

                        writer.WritePropertyName("offset");
                        writer.Write(entry.offset.ToString());

                        var eventProps = entry.props != null ? new Dictionary<string, string>(entry.props) : new Dictionary<string, string>();
                        eventProps.Add("duration", entry.duration.ToString());

                        writer.WritePropertyName("event_properties");
                        writer.WriteObjectStart();
                        foreach (var kvp in eventProps)
                        {
                            writer.WritePropertyName(kvp.Key);
                            writer.Write(kvp.Value);
                        }
                        writer.WriteObjectEnd();


                        writer.WriteObjectEnd();
                    }
                }
                writer.WriteArrayEnd();

                return resp.ToString();
            }
            catch(Exception ex) {
                Log.Write(ex.ToString());
                return string.Empty;
            }
        }

        private void ClearStatistic()
        {
            this.statistic.Clear();
        }

        private delegate void Delegate_send(string stats);

        private void _send(string stats)
        {
            RevisionControl.SendStats("", stats, 0);
        }

        /// <summary>
        /// The send runs asynchronously; any exception from it is caught in the completion callback
        /// and goes no further.
        /// </summary>
        private void _post(string stats)
        {
            var sendAction = new Delegate_send(_send);
            sendAction.BeginInvoke(stats, new AsyncCallback((IAsyncResult ar) =>
            {
                try
                {
                    sendAction.EndInvoke(ar);
                }
                catch(Exception e)
                {
                    e.ToString();
                }
            }), null);
        }

        private void send()
        {
            string stats = null;
            lock (this)
            {
                if (this.IsStatisticEmpty)
                {
                    Log.Write("Stats: no events");
                    return;
                }

                // Entries are cleared before sending, so they are gone even when serialization
                // produced an empty string.
                stats = this.SerializeStatistic();
                this.ClearStatistic();
            }

            if (string.IsNullOrEmpty(stats))
                return;

            this._send(stats);
        }

        private void post()
        {
            string stats = null;
            lock (this)
            {
                if (this.IsStatisticEmpty)
                    return;

                stats = this.SerializeStatistic();
                this.ClearStatistic();
            }

            if (string.IsNullOrEmpty(stats))
                return;

            this._post(stats);
        }

        private static Statistic Instance;

        public static void Add(StatActionType type, float duration = 0, Dictionary<string, string> props = null)
        {
            if (Instance != null)
                Instance.add(type, duration, props);
        }

        /// <summary>The service GUI's (009) names of the clash actions it counts.</summary>
        public enum ActionType
        {
            clash_sync = StatActionType.CDT_SyncWithIT,
            clash_import = StatActionType.ClashTestImported,
        }

        /// <summary>
        /// Each ActionType value equals a StatActionType value, so the cast records the event under
        /// that type with no duration or properties.
        /// </summary>
        public static void AddStat(ActionType type)
        {
            Add((StatActionType)type);
        }

        public static void Send()
        {
            if (Instance != null)
                Instance.send();
        }

        public static void Post()
        {
            if (Instance != null)
                Instance.post();
        }
    }
}
