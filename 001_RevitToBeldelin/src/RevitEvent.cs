/*
 * Wraps a Revit external event so a stored delegate can run when Revit handles that event. Raise
 * stores the delegate and raises the event, and Revit later calls Execute, which times and runs
 * it. Raise refuses while a request is pending or after Dispose, and it logs the refusal instead
 * of throwing.
 */
using System;
using Autodesk.Revit.UI;
using amazon.lib;
using static ralveto.Utils;

namespace RevitToBeldelin
{
    public class RevitEvent : IDisposable, IExternalEventHandler
    {
        public delegate void Exec(UIApplication app);
        private readonly string _name;
        private ExternalEvent _externalEvent;
        private Exec _exec;

        public RevitEvent(string name)
        {
            _name = name;
            _externalEvent = ExternalEvent.Create(this);
        }

        public bool IsPending
        {
            // A disposed wrapper counts as pending.
            get { return _externalEvent == null || _externalEvent.IsPending; }
        }

        public void Dispose()
        {
            if (_externalEvent != null)
            {
                _externalEvent.Dispose();
                _externalEvent = null;
            }
        }

        public void Raise(Exec exec)
        {
            try
            {
                Log.Write($"Raise event {_name}");
                if (_externalEvent == null)
                {
                    throw new Exception($"RevitEvent '{_name}' is disposed.");
                }
                if (IsPending)
                {
                    throw new Exception($"RevitEvent '{_name}' is pending.");
                }

                // The delegate stays stored after it runs; only the next Raise replaces it.
                _exec = exec;
                _externalEvent.Raise();
            }
            catch (Exception e)
            {
                Log.Write($"Exception while raising external event {_name}: {e}");
            }
        }

        /// <summary>
        /// Revit calls this when it handles the raised event; with no delegate stored it does
        /// nothing.
        /// </summary>
        public void Execute(UIApplication app)
        {
            if (_exec != null)
            {
                using (new LogStopwatch($"Execute event {_name}"))
                {
                    _exec(app);
                }
            }
        }

        public string GetName()
        {
            return _name;
        }
    }
}
