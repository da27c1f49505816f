// Stand-in for GH_IO, Grasshopper's archive library, written from StreetDataInsight's callers: named items and
// chunks that components Write and Read, kept in memory and round-tripped through XML text.
using System;
using System.Collections.Generic;
using System.Globalization;
using System.Linq;
using System.Xml.Linq;

namespace GH_IO.Serialization
{
    /// <summary>
    /// Grasshopper's GH_IWriter and GH_IReader also handle many other item types, such as bytes,
    /// colours and points; this stub declares only the ones listed here.
    /// </summary>
    public interface GH_IWriter
    {
        void SetBoolean(string itemName, bool itemValue);
        void SetInt32(string itemName, int itemValue);
        void SetDouble(string itemName, double itemValue);
        void SetString(string itemName, string itemValue);
        void SetGuid(string itemName, Guid itemValue);
        GH_IWriter CreateChunk(string chunkName);
        void SetGuid(string itemName, int itemIndex, Guid itemValue);

        void SetInt32(string itemName, int itemIndex, int itemValue);
    }

    public interface GH_IReader
    {
        bool ItemExists(string itemName);
        bool ChunkExists(string chunkName);
        GH_IReader FindChunk(string chunkName);
        bool GetBoolean(string itemName);
        int GetInt32(string itemName);
        double GetDouble(string itemName);
        string GetString(string itemName);
        Guid GetGuid(string itemName);
        bool TryGetBoolean(string itemName, ref bool value);
        bool TryGetInt32(string itemName, ref int value);
        bool TryGetDouble(string itemName, ref double value);
        bool TryGetString(string itemName, ref string value);
        Guid GetGuid(string itemName, int itemIndex);

        bool ItemExists(string itemName, int itemIndex);
        int GetInt32(string itemName, int itemIndex);
    }

    /// <summary>A chunk of named items and sub-chunks; the archive a component writes to and reads from.</summary>
    public class GH_LooseChunk : GH_IWriter, GH_IReader
    {
        private readonly Dictionary<string, object> items = new Dictionary<string, object>();
        private readonly Dictionary<string, GH_LooseChunk> chunks = new Dictionary<string, GH_LooseChunk>();

        public GH_LooseChunk(string name) { Name = name; }

        public string Name { get; }
        public int ItemCount => items.Count;

        public void SetBoolean(string itemName, bool itemValue) => items[itemName] = itemValue;
        public void SetInt32(string itemName, int itemValue) => items[itemName] = itemValue;
        public void SetDouble(string itemName, double itemValue) => items[itemName] = itemValue;
        public void SetString(string itemName, string itemValue) => items[itemName] = itemValue ?? string.Empty;
        public void SetGuid(string itemName, Guid itemValue) => items[itemName] = itemValue;
        public GH_IWriter CreateChunk(string chunkName) => chunks[chunkName] = new GH_LooseChunk(chunkName);

        public bool ItemExists(string itemName) => items.ContainsKey(itemName);
        public bool ChunkExists(string chunkName) => chunks.ContainsKey(chunkName);
        public GH_IReader FindChunk(string chunkName) => chunks.TryGetValue(chunkName, out var c) ? c : null;

        private T Get<T>(string itemName)
        {
            if (!items.TryGetValue(itemName, out var v)) throw new KeyNotFoundException($"Item '{itemName}' does not exist in chunk '{Name}'.");
            if (v is T t) return t;
            throw new InvalidCastException($"Item '{itemName}' is a {v.GetType().Name}, not a {typeof(T).Name}.");
        }

        private bool TryGet<T>(string itemName, ref T value)
        {
            if (!items.TryGetValue(itemName, out var v) || !(v is T t)) return false;
            value = t;
            return true;
        }

        public bool GetBoolean(string itemName) => Get<bool>(itemName);
        public int GetInt32(string itemName) => Get<int>(itemName);
        public double GetDouble(string itemName) => Get<double>(itemName);
        public string GetString(string itemName) => Get<string>(itemName);
        public Guid GetGuid(string itemName) => Get<Guid>(itemName);
        public bool TryGetBoolean(string itemName, ref bool value) => TryGet(itemName, ref value);
        public bool TryGetInt32(string itemName, ref int value) => TryGet(itemName, ref value);
        public bool TryGetDouble(string itemName, ref double value) => TryGet(itemName, ref value);
        public bool TryGetString(string itemName, ref string value) => TryGet(itemName, ref value);

        /// <summary>
        /// The XML written here, with chunk and item elements carrying name and type attributes, is
        /// this stub's own layout and not Grasshopper's archive format, so archives saved by
        /// Grasshopper are not read back by Deserialize_Xml.
        /// </summary>
        public string Serialize_Xml() => ToXml().ToString();

        private XElement ToXml()
        {
            var e = new XElement("chunk", new XAttribute("name", Name));
            foreach (var kv in items)
            {
                string value = kv.Value is IFormattable f ? f.ToString(kv.Value is double ? "R" : null, CultureInfo.InvariantCulture) : kv.Value.ToString();
                e.Add(new XElement("item", new XAttribute("name", kv.Key), new XAttribute("type", kv.Value.GetType().Name), value));
            }
            foreach (var c in chunks.Values) e.Add(c.ToXml());
            return e;
        }

        public bool Deserialize_Xml(string xml)
        {
            items.Clear();
            chunks.Clear();
            FromXml(XElement.Parse(xml));
            return true;
        }

        private void FromXml(XElement e)
        {
            foreach (var item in e.Elements("item"))
            {
                string name = (string)item.Attribute("name"), v = item.Value;
                switch ((string)item.Attribute("type"))
                {
                    case nameof(Boolean): items[name] = bool.Parse(v); break;
                    case nameof(Int32): items[name] = int.Parse(v, CultureInfo.InvariantCulture); break;
                    case nameof(Double): items[name] = double.Parse(v, CultureInfo.InvariantCulture); break;
                    case nameof(Guid): items[name] = Guid.Parse(v); break;
                    default: items[name] = v; break;
                }
            }
            foreach (var c in e.Elements("chunk"))
            {
                var chunk = new GH_LooseChunk((string)c.Attribute("name"));
                chunk.FromXml(c);
                chunks[chunk.Name] = chunk;
            }
        }

        // An indexed item is kept under its name and index, as "name[index]".
        public void SetGuid(string itemName, int itemIndex, Guid itemValue) => SetGuid($"{itemName}[{itemIndex}]", itemValue);
        public Guid GetGuid(string itemName, int itemIndex) => GetGuid($"{itemName}[{itemIndex}]");

        public void SetInt32(string itemName, int itemIndex, int itemValue) => SetInt32($"{itemName}[{itemIndex}]", itemValue);
        public bool ItemExists(string itemName, int itemIndex) => ItemExists($"{itemName}[{itemIndex}]");
        public int GetInt32(string itemName, int itemIndex) => GetInt32($"{itemName}[{itemIndex}]");
    }
}
