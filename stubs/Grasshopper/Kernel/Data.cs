// Stand-in for Grasshopper's data trees (GH_Path, GH_Structure<T>, DataTree<T>), written from StreetDataInsight's callers.
using System;
using System.Collections;
using System.Collections.Generic;
using System.Linq;
using Grasshopper.Kernel.Types;

namespace Grasshopper.Kernel.Data
{
    public enum GH_SimplificationMode { None, CollapseLeadingOverlaps, CollapseAllOverlaps }

    public partial class GH_Path : IComparable<GH_Path>
    {
        private readonly int[] indices;

        public GH_Path() : this(0) { }
        public GH_Path(params int[] args) { indices = (args ?? new int[0]).ToArray(); }
        public GH_Path(GH_Path other) : this(other.indices) { }

        public int[] Indices => indices.ToArray();
        public int Length => indices.Length;
        public int this[int index] => indices[index];

        public GH_Path AppendElement(int index) => new GH_Path(indices.Concat(new[] { index }).ToArray());
        public GH_Path PrependElement(int index) => new GH_Path(new[] { index }.Concat(indices).ToArray());

        public static bool TryParse(string text, out GH_Path path)
        {
            path = null;
            var parts = (text ?? string.Empty).Trim().Trim('{', '}').Split(new[] { ';' }, StringSplitOptions.RemoveEmptyEntries);
            var values = new int[parts.Length];
            for (int i = 0; i < parts.Length; i++)
                if (!int.TryParse(parts[i].Trim(), out values[i])) return false;
            path = new GH_Path(values);
            return true;
        }

        public int CompareTo(GH_Path other)
        {
            for (int i = 0; i < Math.Min(indices.Length, other.indices.Length); i++)
                if (indices[i] != other.indices[i]) return indices[i].CompareTo(other.indices[i]);
            return indices.Length.CompareTo(other.indices.Length);
        }

        public override bool Equals(object obj) => obj is GH_Path p && p.indices.SequenceEqual(indices);
        public override int GetHashCode() => indices.Aggregate(17, (h, i) => h * 31 + i);
        public override string ToString() => "{" + string.Join(";", indices) + "}";
    }

    public interface IGH_Structure
    {
        int PathCount { get; }
        int DataCount { get; }
        IList<GH_Path> Paths { get; }
        IList get_Branch(int index);
        IList EnsurePath(GH_Path path);
        IEnumerable AllData(bool skipNulls);
    }

    /// <summary>A tree of goo: an ordered map of paths to lists.</summary>
    public class GH_Structure<T> : IGH_Structure, IEnumerable<T> where T : IGH_Goo
    {
        private readonly SortedDictionary<GH_Path, List<T>> data = new SortedDictionary<GH_Path, List<T>>();

        public GH_Structure() { }

        public GH_Structure(GH_Structure<T> other, bool shallowCopy)
        {
            foreach (var kv in other.data)
                data[kv.Key] = kv.Value.Select(x => shallowCopy || x == null ? x : (T)x.Duplicate()).ToList();
        }

        public int PathCount => data.Count;
        public int DataCount => data.Values.Sum(b => b.Count);
        public bool IsEmpty => DataCount == 0;
        public IList<GH_Path> Paths => data.Keys.ToList();
        public IList<List<T>> Branches => data.Values.ToList();

        public List<T> EnsurePath(GH_Path path)
        {
            if (!data.TryGetValue(path, out var branch)) data[path] = branch = new List<T>();
            return branch;
        }

        public List<T> EnsurePath(params int[] path) => EnsurePath(new GH_Path(path));
        IList IGH_Structure.EnsurePath(GH_Path path) => EnsurePath(path);
        public void Append(T data, GH_Path path) => EnsurePath(path).Add(data);
        public void Append(T data) => Append(data, new GH_Path(0));
        public void AppendRange(IEnumerable<T> data, GH_Path path) => EnsurePath(path).AddRange(data);
        public void AppendRange(IEnumerable<T> data) => AppendRange(data, new GH_Path(0));

        public void Insert(T data, GH_Path path, int index)
        {
            var branch = EnsurePath(path);
            while (branch.Count <= index) branch.Add(default);
            branch[index] = data;
        }

        public List<T> get_Branch(GH_Path path) => data.TryGetValue(path, out var b) ? b : null;
        public List<T> get_Branch(int index) => data.Values.ElementAt(index);
        IList IGH_Structure.get_Branch(int index) => get_Branch(index);
        public GH_Path get_Path(int index) => data.Keys.ElementAt(index);
        public T get_DataItem(GH_Path path, int index) => get_Branch(path) is List<T> b && index < b.Count ? b[index] : default;
        public bool PathExists(GH_Path path) => data.ContainsKey(path);
        public void Clear() => data.Clear();

        public IEnumerable<T> AllData(bool skipNulls) => data.Values.SelectMany(b => b).Where(x => !skipNulls || x != null);
        IEnumerable IGH_Structure.AllData(bool skipNulls) => AllData(skipNulls);
        public List<T> FlattenData() => AllData(false).ToList();

        public GH_Structure<T> Duplicate() => new GH_Structure<T>(this, false);

        /// <summary>Removes the leading path elements that every path shares.</summary>
        public void Simplify(GH_SimplificationMode mode)
        {
            if (mode == GH_SimplificationMode.None || data.Count == 0) return;
            var paths = data.Keys.ToList();
            int shortest = paths.Min(p => p.Length), common = 0;
            while (common < shortest - 1 && paths.All(p => p[common] == paths[0][common])) common++;
            if (common == 0) return;
            var old = data.ToList();
            data.Clear();
            foreach (var kv in old) EnsurePath(new GH_Path(kv.Key.Indices.Skip(common).ToArray())).AddRange(kv.Value);
        }

        public IEnumerator<T> GetEnumerator() => AllData(false).GetEnumerator();
        IEnumerator IEnumerable.GetEnumerator() => GetEnumerator();
        public override string ToString() => $"Tree (Branches: {PathCount}, Items: {DataCount})";
    }
}

namespace Grasshopper
{
    using Grasshopper.Kernel.Data;

    public interface IGH_DataTree
    {
        int BranchCount { get; }
        IList<GH_Path> Paths { get; }
        IList Branch(int index);
    }

    /// <summary>A tree of plain values, as scripts and components build them.</summary>
    public class DataTree<T> : IGH_DataTree
    {
        private readonly SortedDictionary<GH_Path, List<T>> data = new SortedDictionary<GH_Path, List<T>>();

        public int BranchCount => data.Count;
        public int DataCount => data.Values.Sum(b => b.Count);
        public IList<GH_Path> Paths => data.Keys.ToList();
        public List<List<T>> Branches => data.Values.ToList();

        public List<T> EnsurePath(GH_Path path)
        {
            if (!data.TryGetValue(path, out var branch)) data[path] = branch = new List<T>();
            return branch;
        }

        public List<T> EnsurePath(params int[] path) => EnsurePath(new GH_Path(path));
        public void Add(T data, GH_Path path) => EnsurePath(path).Add(data);
        public void Add(T data) => Add(data, new GH_Path(0));
        public void AddRange(IEnumerable<T> data, GH_Path path) => EnsurePath(path).AddRange(data);
        public void AddRange(IEnumerable<T> data) => AddRange(data, new GH_Path(0));
        public List<T> Branch(GH_Path path) => data.TryGetValue(path, out var b) ? b : null;
        public List<T> Branch(params int[] path) => Branch(new GH_Path(path));
        public List<T> Branch(int index) => data.Values.ElementAt(index);
        IList IGH_DataTree.Branch(int index) => Branch(index);
        public bool PathExists(GH_Path path) => data.ContainsKey(path);
        public List<T> AllData() => data.Values.SelectMany(b => b).ToList();
        public void Clear() => data.Clear();
        public override string ToString() => $"Tree (Branches: {BranchCount}, Items: {DataCount})";

        public GH_Path Path(int index) => data.Keys.ElementAt(index);

        /// <summary>Puts an item at an index of a branch, padding the branch with defaults.</summary>
        public void Insert(T item, GH_Path path, int index)
        {
            var branch = EnsurePath(path);
            while (branch.Count <= index) branch.Add(default);
            branch[index] = item;
        }

        /// <summary>Removes the leading path elements that every path shares.</summary>
        public void SimplifyPaths()
        {
            if (data.Count == 0) return;
            var paths = data.Keys.ToList();
            int shortest = paths.Min(p => p.Length), common = 0;
            while (common < shortest - 1 && paths.All(p => p[common] == paths[0][common])) common++;
            if (common == 0) return;
            var old = data.ToList();
            data.Clear();
            foreach (var kv in old) EnsurePath(new GH_Path(kv.Key.Indices.Skip(common).ToArray())).AddRange(kv.Value);
        }
    }
}
