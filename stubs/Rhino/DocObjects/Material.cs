// Stand-in for RhinoCommon's Material, Texture and TextureType (Rhino.DocObjects), written from StreetDataInsight's
// callers: a document material that keeps its textures by type once committed.
using System.Collections.Generic;

namespace Rhino.DocObjects
{
    public enum TextureType { Bitmap = 1 }

    public class Texture
    {
        public string FileName { get; set; }
    }

    public class Material
    {
        private readonly Dictionary<TextureType, Texture> pending = new Dictionary<TextureType, Texture>();
        private readonly Dictionary<TextureType, Texture> committed = new Dictionary<TextureType, Texture>();

        public int Index { get; internal set; }

        public bool SetTexture(Texture texture, TextureType which)
        {
            if (texture == null || string.IsNullOrEmpty(texture.FileName)) return false;
            pending[which] = new Texture { FileName = texture.FileName };
            return true;
        }

        /// <summary>Stores the changes in the document's material.</summary>
        public bool CommitChanges()
        {
            foreach (var kv in pending) committed[kv.Key] = kv.Value;
            pending.Clear();
            return true;
        }

        public Texture GetTexture(TextureType which) => committed.TryGetValue(which, out var t) ? t : null;
    }
}
