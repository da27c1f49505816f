// Stand-in for RhinoCommon's RhinoApp (Rhino 3D's API), written from StreetDataInsight's callers: InvokeOnUiThread queues
// the call for the UI thread, as Rhino does; the host's loop runs the queue (RunQueuedInvokes) where Rhino's message loop would.
using System;
using System.Collections.Generic;

namespace Rhino
{
    public static class RhinoApp
    {
        private static readonly Queue<KeyValuePair<Delegate, object[]>> queued = new Queue<KeyValuePair<Delegate, object[]>>();

        public static void InvokeOnUiThread(Delegate method, params object[] args)
        {
            lock (queued) queued.Enqueue(new KeyValuePair<Delegate, object[]>(method, args));
        }

        /// <summary>True while calls wait for the UI thread.</summary>
        public static bool HasQueuedInvokes { get { lock (queued) return queued.Count > 0; } }

        /// <summary>Runs the calls queued so far on the calling (UI) thread; true if any ran.</summary>
        public static bool RunQueuedInvokes()
        {
            List<KeyValuePair<Delegate, object[]>> calls;
            lock (queued) { calls = new List<KeyValuePair<Delegate, object[]>>(queued); queued.Clear(); }
            foreach (var call in calls) call.Key.DynamicInvoke(call.Value);
            return calls.Count > 0;
        }
    }
}
