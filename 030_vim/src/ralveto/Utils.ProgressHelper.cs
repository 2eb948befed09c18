// New in the build: written from its callers (the Revit plug-in's sheet export, 001 Sheets/*).
using System;

namespace ralveto
{
    public static partial class Utils
    {
        /// <summary>
        /// Nested progress: the root reports to a callback; a Child covers a share of its parent's
        /// range. Values given to SetValue/Inc are local (0..1 of the helper's range); Value is the
        /// absolute position. The callback gets a helper whose Value is the absolute position and whose
        /// Message/ExMessage are those of the helper passed as info (or of the reporting one); it
        /// answers false to cancel, and SetValue/Inc hand that answer back.
        /// </summary>
        public class ProgressHelper
        {
            readonly Func<ProgressHelper, bool> report;
            readonly ProgressHelper parent;
            float local;

            public float Start { get; private set; }
            public float End { get; private set; }
            public string Message { get; set; }
            public string ExMessage { get; set; }
            public float Value => Start + local * (End - Start);

            public ProgressHelper(Func<ProgressHelper, bool> report, string message, float start, float end)
            {
                this.report = report;
                Message = message;
                Start = start;
                End = end;
            }

            /// <summary>A message (and value) handed to SetValue/Inc as info.</summary>
            public ProgressHelper(string message, float value)
            {
                Message = message;
                Start = value;
                End = value;
            }

            ProgressHelper(ProgressHelper parent, string message, float start, float end)
            {
                this.parent = parent;
                Message = message;
                Start = start;
                End = end;
            }

            /// <summary>A helper over the next `scale` share of this one's range, from its current position.</summary>
            public ProgressHelper Child(float scale, string message)
            {
                var start = Value;
                return new ProgressHelper(this, message, start, Math.Min(End, start + scale * (End - Start)));
            }

            public bool SetValue(float value, ProgressHelper info = null)
            {
                local = Math.Max(0, Math.Min(1, value));
                return Report(info ?? this, Value);
            }

            public bool Inc(float delta, ProgressHelper info = null) => SetValue(local + delta, info);

            bool Report(ProgressHelper info, float absolute)
            {
                if (parent != null)
                    return parent.Report(info, absolute);
                if (report == null)
                    return true;
                return report(new ProgressHelper(info.Message, absolute) { ExMessage = info.ExMessage });
            }
        }
    }
}
