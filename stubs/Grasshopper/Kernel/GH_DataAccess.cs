// Stand-in for Grasshopper's IGH_DataAccess, written from StreetDataInsight's callers. Iteration follows Grasshopper:
// branches of item and list inputs are matched by index (shorter trees repeat their last branch); within a branch,
// item inputs are matched by longest list (shorter lists repeat their last item); list inputs take the whole branch,
// tree inputs the whole tree. Outputs collect what each iteration sets.
using System;
using System.Collections;
using System.Collections.Generic;
using System.Linq;
using Grasshopper.Kernel.Data;
using Grasshopper.Kernel.Types;

namespace Grasshopper.Kernel
{
    public interface IGH_DataAccess
    {
        int Iteration { get; }
        bool GetData<T>(int index, ref T destination);
        bool GetData<T>(string name, ref T destination);
        bool GetDataList<T>(int index, List<T> list);
        bool GetDataList<T>(string name, List<T> list);
        bool GetDataTree<T>(int index, out GH_Structure<T> tree) where T : IGH_Goo;
        bool GetDataTree<T>(string name, out GH_Structure<T> tree) where T : IGH_Goo;
        bool SetData(int paramIndex, object data);
        bool SetData(string paramName, object data);
        bool SetDataList(int paramIndex, IEnumerable data);
        bool SetDataList(string paramName, IEnumerable data);
        bool SetDataTree(int paramIndex, IGH_Structure tree);
        bool SetDataTree(int paramIndex, IGH_DataTree tree);
        void AbortComponentSolution();
    }

    internal class GH_DataAccess : IGH_DataAccess
    {
        private readonly GH_Component owner;
        private readonly List<IGH_Param> inputs;
        private readonly int branchCount;
        private readonly int totalIterations;
        private int branch = -1, item, itemCount;
        private GH_Path masterPath = new GH_Path(0);
        private bool aborted;

        public GH_DataAccess(GH_Component owner)
        {
            this.owner = owner;
            inputs = owner.Params.Input;
            var iterating = inputs.Where(p => p.Access != GH_ParamAccess.tree).ToList();
            branchCount = Math.Max(1, iterating.Select(p => p.VolatileData.PathCount).DefaultIfEmpty(1).Max());
            for (int b = 0; b < branchCount; b++) totalIterations += ItemCount(b);
        }

        public int Iteration { get; private set; } = -1;

        private IList Branch(IGH_Param p, int b)
        {
            var tree = p.VolatileData;
            return tree.PathCount == 0 ? new object[0] : tree.get_Branch(Math.Min(b, tree.PathCount - 1));
        }

        private int ItemCount(int b) =>
            Math.Max(1, inputs.Where(p => p.Access == GH_ParamAccess.item).Select(p => Branch(p, b).Count).DefaultIfEmpty(1).Max());

        internal bool NextIteration()
        {
            if (aborted) return false;
            if (branch >= 0 && ++item < itemCount) { Iteration++; return true; }
            if (++branch >= branchCount) return false;
            item = 0;
            itemCount = ItemCount(branch);
            var master = inputs.Where(p => p.Access != GH_ParamAccess.tree && p.VolatileData.PathCount > 0)
                               .OrderByDescending(p => p.VolatileData.PathCount).FirstOrDefault();
            masterPath = master == null ? new GH_Path(0) : master.VolatileData.Paths[Math.Min(branch, master.VolatileData.PathCount - 1)];
            Iteration++;
            return true;
        }

        private int IndexOf(string name)
        {
            int i = owner.Params.Input.FindIndex(p => p.Name == name || p.NickName == name);
            return i >= 0 ? i : owner.Params.Output.FindIndex(p => p.Name == name || p.NickName == name);
        }

        private bool Cast<T>(IGH_Param p, object goo, out T value)
        {
            value = default;
            if (goo == null) return false;
            if (goo is T t) { value = t; return true; }
            if (goo is IGH_Goo g && g.CastTo(out value)) return true;
            if (GH_Convert.TryCast(goo, typeof(T), out object r)) { value = (T)r; return true; }
            owner.AddRuntimeMessage(GH_RuntimeMessageLevel.Error, $"Invalid cast: {((IGH_Goo)goo).TypeName} » {typeof(T).Name}");
            return false;
        }

        public bool GetData<T>(int index, ref T destination)
        {
            if (index < 0 || index >= inputs.Count) return false;
            var p = inputs[index];
            var list = Branch(p, branch);
            if (list.Count == 0) return false;
            if (!Cast(p, list[Math.Min(item, list.Count - 1)], out T value)) return false;
            destination = value;
            return true;
        }

        public bool GetData<T>(string name, ref T destination) => GetData(IndexOf(name), ref destination);

        public bool GetDataList<T>(int index, List<T> list)
        {
            if (index < 0 || index >= inputs.Count) return false;
            var p = inputs[index];
            var data = Branch(p, branch);
            if (data.Count == 0) return false;
            list.Clear();
            foreach (var goo in data)
            {
                if (goo == null) { if (!typeof(T).IsValueType) list.Add(default); continue; }
                if (Cast(p, goo, out T value)) list.Add(value);
            }
            return true;
        }

        public bool GetDataList<T>(string name, List<T> list) => GetDataList(IndexOf(name), list);

        public bool GetDataTree<T>(int index, out GH_Structure<T> tree) where T : IGH_Goo
        {
            tree = new GH_Structure<T>();
            if (index < 0 || index >= inputs.Count) return false;
            var data = inputs[index].VolatileData;
            for (int i = 0; i < data.PathCount; i++)
            {
                var target = tree.EnsurePath(data.Paths[i]);
                foreach (var goo in data.get_Branch(i))
                {
                    if (goo == null) { target.Add(default); continue; }
                    if (Cast(inputs[index], goo, out T value)) target.Add(value);
                }
            }
            return true;
        }

        public bool GetDataTree<T>(string name, out GH_Structure<T> tree) where T : IGH_Goo => GetDataTree(IndexOf(name), out tree);

        private IGH_Param Output(int index) => index >= 0 && index < owner.Params.Output.Count ? owner.Params.Output[index] : null;

        public bool SetData(int paramIndex, object data)
        {
            var p = Output(paramIndex);
            if (p == null) return false;
            var count = p.VolatileData.PathCount;
            var existing = Enumerable.Range(0, count).Where(i => p.VolatileData.Paths[i].Equals(masterPath)).Select(i => p.VolatileData.get_Branch(i).Count).FirstOrDefault();
            p.AddVolatileData(masterPath, existing, data);
            return true;
        }

        public bool SetData(string paramName, object data) => SetData(IndexOf(paramName), data);

        public bool SetDataList(int paramIndex, IEnumerable data)
        {
            var p = Output(paramIndex);
            if (p == null) return false;
            var path = itemCount > 1 ? masterPath.AppendElement(item) : masterPath;
            int start = Enumerable.Range(0, p.VolatileData.PathCount).Where(i => p.VolatileData.Paths[i].Equals(path)).Select(i => p.VolatileData.get_Branch(i).Count).FirstOrDefault();
            int n = 0;
            if (data != null) foreach (var x in data) p.AddVolatileData(path, start + n++, x);
            if (n == 0) p.VolatileData.EnsurePath(path);
            return true;
        }

        public bool SetDataList(string paramName, IEnumerable data) => SetDataList(IndexOf(paramName), data);

        private GH_Path TreePath(GH_Path path) => totalIterations > 1 ? new GH_Path(new[] { Iteration }.Concat(path.Indices).ToArray()) : path;

        public bool SetDataTree(int paramIndex, IGH_Structure tree)
        {
            var p = Output(paramIndex);
            if (p == null || tree == null) return false;
            for (int i = 0; i < tree.PathCount; i++) AddBranch(p, TreePath(tree.Paths[i]), tree.get_Branch(i));
            return true;
        }

        public bool SetDataTree(int paramIndex, IGH_DataTree tree)
        {
            var p = Output(paramIndex);
            if (p == null || tree == null) return false;
            for (int i = 0; i < tree.BranchCount; i++) AddBranch(p, TreePath(tree.Paths[i]), tree.Branch(i));
            return true;
        }

        private static void AddBranch(IGH_Param p, GH_Path path, IList items)
        {
            int start = Enumerable.Range(0, p.VolatileData.PathCount).Where(i => p.VolatileData.Paths[i].Equals(path)).Select(i => p.VolatileData.get_Branch(i).Count).FirstOrDefault();
            p.VolatileData.EnsurePath(path);
            for (int j = 0; j < items.Count; j++) p.AddVolatileData(path, start + j, items[j]);
        }

        public void AbortComponentSolution() => aborted = true;
    }
}
