// Stand-in for Grasshopper's GH_Convert, written from StreetDataInsight's callers: the casts between plain values,
// Rhino geometry and goo that parameters and IGH_DataAccess apply.
using System;
using System.Collections.Generic;
using System.Drawing;
using System.Globalization;
using System.Linq;
using Grasshopper.Kernel.Types;
using Rhino.Geometry;

namespace Grasshopper.Kernel
{
    public enum GH_Conversion { Primary, Secondary, Both }

    public static partial class GH_Convert
    {
        private static readonly Dictionary<Type, Type> gooOf = new Dictionary<Type, Type>
        {
            { typeof(double), typeof(GH_Number) }, { typeof(int), typeof(GH_Integer) }, { typeof(bool), typeof(GH_Boolean) },
            { typeof(string), typeof(GH_String) }, { typeof(Point3d), typeof(GH_Point) }, { typeof(Vector3d), typeof(GH_Vector) },
            { typeof(Plane), typeof(GH_Plane) }, { typeof(Line), typeof(GH_Line) }, { typeof(Curve), typeof(GH_Curve) },
            { typeof(Rectangle3d), typeof(GH_Rectangle) }, { typeof(Transform), typeof(GH_Transform) }, { typeof(Mesh), typeof(GH_Mesh) },
            { typeof(Brep), typeof(GH_Brep) }, { typeof(Color), typeof(GH_Colour) }, { typeof(Interval), typeof(GH_Interval) },
            { typeof(DateTime), typeof(GH_Time) },
        };

        /// <summary>The value inside a goo, or the object itself.</summary>
        public static object Unwrap(object source)
        {
            while (source is IGH_Goo goo)
            {
                var inner = goo.ScriptVariable();
                if (ReferenceEquals(inner, goo)) break;
                source = inner;
            }
            return source;
        }

        /// <summary>Wraps a value in the goo Grasshopper would give it (GH_ObjectWrapper for anything else).</summary>
        public static IGH_Goo ToGoo(object value)
        {
            if (value == null || value is IGH_Goo) return (IGH_Goo)value;
            switch (value)
            {
                case float f: return new GH_Number(f);
                case long l: return new GH_Number(l);
                case Polyline pl: return new GH_Curve(pl.ToPolylineCurve());
                case Surface s: return new GH_Surface(s);
                case GeometryBase g when !(g is Curve || g is Mesh || g is Brep): return new GH_ObjectWrapper(g);
            }
            foreach (var kv in gooOf)
            {
                if (!kv.Key.IsInstanceOfType(value)) continue;
                var goo = (IGH_Goo)Activator.CreateInstance(kv.Value);
                if (goo.CastFrom(value)) return goo;
            }
            return new GH_ObjectWrapper(value);
        }

        /// <summary>Casts a value or goo to the target type as a parameter or GetData would.</summary>
        public static bool TryCast(object source, Type target, out object result)
        {
            result = null;
            if (source == null) return false;
            if (target.IsInstanceOfType(source)) { result = source; return true; }
            if (typeof(IGH_Goo).IsAssignableFrom(target))
            {
                if (target.IsInterface || target.IsAbstract)
                {
                    result = ToGoo(Unwrap(source));
                    return target.IsInstanceOfType(result);
                }
                var goo = (IGH_Goo)Activator.CreateInstance(target);
                if (!goo.CastFrom(source)) return false;
                result = goo;
                return true;
            }
            var value = Unwrap(source);
            if (target.IsInstanceOfType(value)) { result = value; return true; }
            if (target == typeof(GeometryBase)) { result = ToGeometryBase(value); return result != null; }
            if (typeof(Curve).IsAssignableFrom(target))
            {
                result = ToCurve(value);
                return result != null && target.IsInstanceOfType(result);
            }
            if (!gooOf.TryGetValue(target, out Type gooType)) return false;
            var wrapper = (IGH_Goo)Activator.CreateInstance(gooType);
            if (!wrapper.CastFrom(value)) return false;
            result = wrapper.ScriptVariable();
            return true;
        }

        internal static bool ParseDouble(string s, out double value)
        {
            s = (s ?? string.Empty).Trim();
            return double.TryParse(s, NumberStyles.Float, CultureInfo.InvariantCulture, out value)
                || double.TryParse(s, NumberStyles.Float, CultureInfo.CurrentCulture, out value);
        }

        /// <summary>Numbers of a text such as "x,y,z", "{x, y, z}" or "(x y)".</summary>
        internal static bool ParseNumbers(string s, out double[] numbers)
        {
            numbers = null;
            var parts = (s ?? string.Empty).Trim().Trim('{', '}', '(', ')', '[', ']').Split(new[] { ',', ';', ' ', '\t' }, StringSplitOptions.RemoveEmptyEntries);
            var values = new double[parts.Length];
            for (int i = 0; i < parts.Length; i++)
                if (!double.TryParse(parts[i], NumberStyles.Float, CultureInfo.InvariantCulture, out values[i])) return false;
            numbers = values;
            return values.Length > 0;
        }

        public static Curve ToCurve(object data)
        {
            data = Unwrap(data);
            switch (data)
            {
                case Curve c: return c;
                case Line l: return new LineCurve(l);
                case Polyline p: return p.ToPolylineCurve();
                case Rectangle3d r: return r.ToNurbsCurve();
            }
            return null;
        }

        public static bool ToCurve(object data, ref Curve curve, GH_Conversion conversion_level)
        {
            var c = ToCurve(data);
            if (c == null) return false;
            curve = c;
            return true;
        }

        public static bool ToDouble(object data, out double destination, GH_Conversion conversion_level)
        {
            destination = 0;
            if (!TryCast(data, typeof(double), out object r)) return false;
            destination = (double)r;
            return true;
        }

        public static bool ToInt32(object data, out int destination, GH_Conversion conversion_level)
        {
            destination = 0;
            if (!TryCast(data, typeof(int), out object r)) return false;
            destination = (int)r;
            return true;
        }

        public static bool ToPoint3d(object data, ref Point3d point, GH_Conversion conversion_level)
        {
            if (!TryCast(data, typeof(Point3d), out object r)) return false;
            point = (Point3d)r;
            return true;
        }

        public static bool ToRectangle3d(object data, ref Rectangle3d rectangle, GH_Conversion conversion_level)
        {
            data = Unwrap(data);
            switch (data)
            {
                case Rectangle3d r: rectangle = r; return true;
                case Curve c when c.IsClosed && c.TryGetPolyline(out Polyline pl) && pl.Count == 5:
                    var plane = new Plane(pl[0], pl[1] - pl[0], pl[3] - pl[0]);
                    rectangle = new Rectangle3d(plane, pl[0].DistanceTo(pl[1]), pl[0].DistanceTo(pl[3]));
                    return true;
            }
            return false;
        }

        public static GeometryBase ToGeometryBase(object data)
        {
            data = Unwrap(data);
            switch (data)
            {
                case GeometryBase g: return g;
                case Point3d p: return new Rhino.Geometry.Point(p);
                case Line l: return new LineCurve(l);
                case Polyline pl: return pl.ToPolylineCurve();
                case Rectangle3d r: return r.ToNurbsCurve();
            }
            return null;
        }

        /// <summary>A canvas point rounded to whole pixels.</summary>
        public static System.Drawing.Point ToPoint(PointF point) => new System.Drawing.Point((int)Math.Round(point.X), (int)Math.Round(point.Y));

        /// <summary>A canvas rectangle rounded to whole pixels.</summary>
        public static System.Drawing.Rectangle ToRectangle(RectangleF rectangle) => System.Drawing.Rectangle.Round(rectangle);
    }
}
