// Stand-in for Grasshopper's GH_Document, written from StreetDataInsight's callers: it holds objects, solves expired
// components upstream first (wire order), and honours ExpireSolution and ScheduleSolution.
using System;
using System.Collections.Generic;
using System.Linq;

namespace Grasshopper.Kernel
{
    /// <summary>
    /// FindObject below ignores topLevelOnly and only looks through the document's own list,
    /// whereas Grasshopper's FindObject with false also finds parameters owned by components.
    /// </summary>
    public enum GH_ProcessStep { Prepare, Process, PostProcess }

    public partial class GH_Document
    {
        public delegate void GH_ScheduleDelegate(GH_Document doc);

        private readonly List<IGH_DocumentObject> objects = new List<IGH_DocumentObject>();
        private readonly HashSet<IGH_DocumentObject> expired = new HashSet<IGH_DocumentObject>();
        private readonly List<GH_ScheduleDelegate> scheduled = new List<GH_ScheduleDelegate>();
        private DateTime scheduledAt = DateTime.MaxValue;
        private bool solving, solveAgain;

        public IList<IGH_DocumentObject> Objects => objects;
        public int ObjectCount => objects.Count;
        public bool Enabled { get; set; } = true;
        public GH_ProcessStep SolutionState { get; private set; } = GH_ProcessStep.PostProcess;
        public bool HasScheduledSolution { get { lock (scheduled) return scheduledAt != DateTime.MaxValue; } }

        public event EventHandler SolutionEnd;

        public bool AddObject(IGH_DocumentObject obj, bool update)
        {
            if (obj is GH_DocumentObject d) d.Document = this;
            objects.Add(obj);
            expired.Add(obj);
            return true;
        }

        public void RemoveObject(IGH_DocumentObject obj, bool update)
        {
            objects.Remove(obj);
            expired.Remove(obj);
            // Its wires go with it, as on the canvas, and what it fed solves again.
            var own = obj is GH_Component c ? c.Params.Input.Concat(c.Params.Output) : new[] { obj as IGH_Param };
            foreach (var param in own.Where(p => p != null).ToList())
            {
                param.RemoveAllSources();
                foreach (var r in param.Recipients.ToList())
                {
                    r.RemoveSource(param);
                    (r.Owner ?? r).ExpireSolution(false);
                }
            }
            if (obj is GH_DocumentObject d) d.RemovedFromDocument(this);
        }

        public IGH_DocumentObject FindObject(Guid id, bool topLevelOnly) => objects.FirstOrDefault(o => o.InstanceGuid == id);

        /// <summary>Marks an object and everything downstream of it expired, then solves if asked.</summary>
        internal void Expire(IGH_DocumentObject obj, bool recompute)
        {
            lock (expired) MarkExpired(obj);
            if (!recompute) return;
            if (solving) solveAgain = true; else NewSolution(false);
        }

        private void MarkExpired(IGH_DocumentObject obj)
        {
            if (!expired.Add(obj) && obj is GH_Component) return;
            if (obj is GH_Component c)
                foreach (var output in c.Params.Output)
                    foreach (var r in output.Recipients) (r.Owner ?? r).ExpireSolution(false);
        }

        public void NewSolution(bool expireAllObjects)
        {
            if (!Enabled) return;
            if (solving) { solveAgain = true; return; }
            solving = true;
            try
            {
                do
                {
                    solveAgain = false;
                    SolutionState = GH_ProcessStep.Process;
                    List<IGH_DocumentObject> todo;
                    lock (expired)
                    {
                        if (expireAllObjects) foreach (var o in objects) expired.Add(o);
                        expireAllObjects = false;
                        todo = objects.Where(expired.Contains).ToList();
                    }
                    var done = new HashSet<IGH_DocumentObject>();
                    foreach (var o in todo) Solve(o, done);
                }
                while (solveAgain);
            }
            finally
            {
                solving = false;
                SolutionState = GH_ProcessStep.PostProcess;
            }
            SolutionEnd?.Invoke(this, EventArgs.Empty);
        }

        private void Solve(IGH_DocumentObject obj, HashSet<IGH_DocumentObject> done)
        {
            if (!done.Add(obj)) return;
            if (obj is GH_Component c)
            {
                foreach (var input in c.Params.Input)
                    foreach (var s in input.Sources) if (s.Owner != null && objects.Contains(s.Owner)) Solve(s.Owner, done);
                bool isExpired;
                lock (expired) isExpired = expired.Remove(c);
                if (isExpired) c.ComputeData();
            }
            else if (obj is IGH_Param p)
            {
                foreach (var s in p.Sources) if (objects.Contains(s.Owner ?? s)) Solve(s.Owner ?? s, done);
                bool isExpired;
                lock (expired) isExpired = expired.Remove(p);
                if (isExpired) p.CollectData();
            }
            else lock (expired) expired.Remove(obj);
        }

        /// <summary>Runs the callback, then a new solution, once the delay has passed (see RunScheduledSolution).</summary>
        public void ScheduleSolution(int delay, GH_ScheduleDelegate callback)
        {
            lock (scheduled)
            {
                if (callback != null) scheduled.Add(callback);
                var at = DateTime.Now.AddMilliseconds(Math.Max(0, delay));
                if (at < scheduledAt) scheduledAt = at;
            }
        }

        public void ScheduleSolution(int delay) => ScheduleSolution(delay, null);

        /// <summary>Runs a scheduled solution whose time has come; the host's loop calls this. True if one ran.</summary>
        public bool RunScheduledSolution()
        {
            List<GH_ScheduleDelegate> callbacks;
            lock (scheduled)
            {
                if (scheduledAt > DateTime.Now) return false;
                callbacks = scheduled.ToList();
                scheduled.Clear();
                scheduledAt = DateTime.MaxValue;
            }
            foreach (var cb in callbacks) cb(this);
            NewSolution(false);
            return true;
        }

        /// <summary>True once something marked the document as changed since it was made.</summary>
        public bool IsModified { get; private set; }

        public void Modified() => IsModified = true;
    }
}
