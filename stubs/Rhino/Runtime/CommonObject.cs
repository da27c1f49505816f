// Stand-in for RhinoCommon (Rhino 3D's API), written from StreetDataInsight's callers. Holds CommonObject, the base of
// Rhino's geometry. FromJSON reads Rhino's binary 3dm archive (opennurbs) inside the JSON; that reader is Rhino's
// native code and can't be had here, so it reads nothing and gives null, as Rhino does for data it can't read.
using System.Collections.Generic;

namespace Rhino.Runtime
{
    public abstract class CommonObject
    {
        public static CommonObject FromJSON(Dictionary<string, string> jsonDictionary) => null;
    }
}
