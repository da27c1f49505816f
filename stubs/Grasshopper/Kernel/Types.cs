// Stand-in for Grasshopper's goo types (Grasshopper.Kernel.Types), written from StreetDataInsight's callers.
// Each goo wraps one value and casts from the values Grasshopper casts from (numbers from text, points from "x,y,z"...).
using System;
using System.Drawing;
using System.Globalization;
using System.Linq;
using Rhino.Geometry;

namespace Grasshopper.Kernel.Types
{
    /// <summary>
    /// Wraps single values in goo objects that other code passes around and converts. IGH_Goo and
    /// IGH_GeometricGoo define the contract. GH_Goo&lt;T&gt; keeps the value in m_value and
    /// supplies default validity, naming, copying and casting. GH_GeometricGoo&lt;T&gt; adds a
    /// bounding box and a transform that is applied to a duplicate. Duplicate copies the goo
    /// memberwise and also duplicates a GeometryBase value, so transforming the copy leaves the
    /// original geometry untouched. Concrete goos override CastFrom to unwrap the source with
    /// GH_Convert.Unwrap and accept only the runtime types and text forms they list. CastTo defers
    /// entirely to GH_Convert.TryCast.
    /// </summary>
    public interface IGH_Goo
    {
        bool IsValid { get; }
        string TypeName { get; }
        string TypeDescription { get; }
        IGH_Goo Duplicate();
        bool CastFrom(object source);
        bool CastTo<Q>(out Q target);
        object ScriptVariable();
    }

    public interface IGH_GeometricGoo : IGH_Goo
    {
        BoundingBox Boundingbox { get; }
        IGH_GeometricGoo DuplicateGeometry();
        IGH_GeometricGoo Transform(Transform xform);
    }

    public abstract class GH_Goo<T> : IGH_Goo
    {
        public T m_value;

        protected GH_Goo() { }
        protected GH_Goo(T value) { m_value = value; }

        public virtual T Value { get => m_value; set => m_value = value; }
        public virtual bool IsValid => m_value != null;
        public virtual string TypeName => GetType().Name.Replace("GH_", "");
        public virtual string TypeDescription => TypeName;

        public virtual IGH_Goo Duplicate()
        {
            var copy = (GH_Goo<T>)MemberwiseClone();
            if (m_value is GeometryBase g) copy.m_value = (T)(object)g.Duplicate();
            return copy;
        }

        public virtual bool CastFrom(object source)
        {
            source = GH_Convert.Unwrap(source);
            if (source is T t) { m_value = t; return true; }
            return false;
        }

        public virtual bool CastTo<Q>(out Q target)
        {
            if (GH_Convert.TryCast(m_value, typeof(Q), out object result)) { target = (Q)result; return true; }
            target = default;
            return false;
        }

        public virtual object ScriptVariable() => m_value;
        public override string ToString() => m_value == null ? "Null" : Convert.ToString(m_value, CultureInfo.InvariantCulture);
    }

    public abstract class GH_GeometricGoo<T> : GH_Goo<T>, IGH_GeometricGoo
    {
        protected GH_GeometricGoo() { }
        protected GH_GeometricGoo(T value) : base(value) { }

        public virtual BoundingBox Boundingbox => m_value is GeometryBase g ? g.GetBoundingBox(true) : BoundingBox.Empty;
        public IGH_GeometricGoo DuplicateGeometry() => (IGH_GeometricGoo)Duplicate();

        public virtual IGH_GeometricGoo Transform(Transform xform)
        {
            var copy = (GH_GeometricGoo<T>)Duplicate();
            if (copy.m_value is GeometryBase g) g.Transform(xform);
            return copy;
        }
    }

    public class GH_Number : GH_Goo<double>
    {
        public GH_Number() { }
        public GH_Number(double value) : base(value) { }
        public override bool IsValid => true;
        public override string ToString() => m_value.ToString(CultureInfo.InvariantCulture);

        public override bool CastFrom(object source)
        {
            source = GH_Convert.Unwrap(source);
            switch (source)
            {
                case double d: m_value = d; return true;
                case float f: m_value = f; return true;
                case int i: m_value = i; return true;
                case long l: m_value = l; return true;
                case bool b: m_value = b ? 1 : 0; return true;
                case string s: return GH_Convert.ParseDouble(s, out m_value);
            }
            return false;
        }
    }

    public class GH_Integer : GH_Goo<int>
    {
        public GH_Integer() { }
        public GH_Integer(int value) : base(value) { }
        public override bool IsValid => true;

        public override bool CastFrom(object source)
        {
            source = GH_Convert.Unwrap(source);
            switch (source)
            {
                case int i: m_value = i; return true;
                case long l: m_value = (int)l; return true;
                case bool b: m_value = b ? 1 : 0; return true;
                case double d: m_value = (int)Math.Round(d); return true;
                case float f: m_value = (int)Math.Round(f); return true;
                case string s when GH_Convert.ParseDouble(s, out double v): m_value = (int)Math.Round(v); return true;
            }
            return false;
        }
    }

    public class GH_Boolean : GH_Goo<bool>
    {
        public GH_Boolean() { }
        public GH_Boolean(bool value) : base(value) { }
        public override bool IsValid => true;
        public override string ToString() => m_value ? "True" : "False";

        public override bool CastFrom(object source)
        {
            source = GH_Convert.Unwrap(source);
            switch (source)
            {
                case bool b: m_value = b; return true;
                case int i: m_value = i != 0; return true;
                case double d: m_value = d != 0; return true;
                case string s:
                    switch (s.Trim().ToLowerInvariant())
                    {
                        case "true": case "yes": case "1": m_value = true; return true;
                        case "false": case "no": case "0": m_value = false; return true;
                    }
                    return false;
            }
            return false;
        }
    }

    public class GH_String : GH_Goo<string>
    {
        public GH_String() { m_value = string.Empty; }
        public GH_String(string value) : base(value) { }
        public override string ToString() => m_value ?? string.Empty;

        public override bool CastFrom(object source)
        {
            if (source == null) return false;
            source = GH_Convert.Unwrap(source);
            m_value = source is IFormattable f ? f.ToString(null, CultureInfo.InvariantCulture) : source.ToString();
            return true;
        }
    }

    public class GH_Point : GH_GeometricGoo<Point3d>
    {
        public GH_Point() { }
        public GH_Point(Point3d value) : base(value) { }
        public override bool IsValid => m_value.IsValid;
        public override BoundingBox Boundingbox => new BoundingBox(m_value, m_value);
        public override string ToString() => m_value.ToString();

        public override IGH_GeometricGoo Transform(Transform xform)
        {
            var p = m_value;
            p.Transform(xform);
            return new GH_Point(p);
        }

        public override bool CastFrom(object source)
        {
            source = GH_Convert.Unwrap(source);
            switch (source)
            {
                case Point3d p: m_value = p; return true;
                case Vector3d v: m_value = new Point3d(v); return true;
                case Plane pl: m_value = pl.Origin; return true;
                case Rhino.Geometry.Point pt: m_value = pt.Location; return true;
                case string s when GH_Convert.ParseNumbers(s, out double[] n) && (n.Length == 2 || n.Length == 3):
                    m_value = new Point3d(n[0], n[1], n.Length == 3 ? n[2] : 0); return true;
            }
            return false;
        }
    }

    public class GH_Vector : GH_GeometricGoo<Vector3d>
    {
        public GH_Vector() { }
        public GH_Vector(Vector3d value) : base(value) { }
        public override bool IsValid => m_value.IsValid;
        public override BoundingBox Boundingbox => new BoundingBox(Point3d.Origin, new Point3d(m_value));
        public override string ToString() => m_value.ToString();

        public override IGH_GeometricGoo Transform(Transform xform)
        {
            var v = m_value;
            v.Transform(xform);
            return new GH_Vector(v);
        }

        public override bool CastFrom(object source)
        {
            source = GH_Convert.Unwrap(source);
            switch (source)
            {
                case Vector3d v: m_value = v; return true;
                case Point3d p: m_value = new Vector3d(p); return true;
                case Line l: m_value = l.Direction; return true;
                case string s when GH_Convert.ParseNumbers(s, out double[] n) && (n.Length == 2 || n.Length == 3):
                    m_value = new Vector3d(n[0], n[1], n.Length == 3 ? n[2] : 0); return true;
            }
            return false;
        }
    }

    public class GH_Plane : GH_GeometricGoo<Plane>
    {
        public GH_Plane() { m_value = Plane.WorldXY; }
        public GH_Plane(Plane value) : base(value) { }
        public override bool IsValid => m_value.IsValid;
        public override BoundingBox Boundingbox => new BoundingBox(m_value.Origin, m_value.Origin);

        public override IGH_GeometricGoo Transform(Transform xform)
        {
            var p = m_value;
            p.Transform(xform);
            return new GH_Plane(p);
        }

        public override bool CastFrom(object source)
        {
            source = GH_Convert.Unwrap(source);
            switch (source)
            {
                case Plane p: m_value = p; return true;
                case Point3d o: m_value = new Plane(o, Vector3d.ZAxis); return true;
                case Rectangle3d r: m_value = r.Plane; return true;
                case string s when GH_Convert.ParseNumbers(s, out double[] n) && n.Length == 3:
                    m_value = new Plane(new Point3d(n[0], n[1], n[2]), Vector3d.ZAxis); return true;
            }
            return false;
        }
    }

    public class GH_Line : GH_GeometricGoo<Line>
    {
        public GH_Line() { }
        public GH_Line(Line value) : base(value) { }
        public override bool IsValid => m_value.IsValid;
        public override BoundingBox Boundingbox => m_value.BoundingBox;

        public override IGH_GeometricGoo Transform(Transform xform)
        {
            var l = m_value;
            l.Transform(xform);
            return new GH_Line(l);
        }

        public override bool CastFrom(object source)
        {
            source = GH_Convert.Unwrap(source);
            switch (source)
            {
                case Line l: m_value = l; return true;
                case Curve c when c.IsLinear() || c is LineCurve: m_value = new Line(c.PointAtStart, c.PointAtEnd); return true;
            }
            return false;
        }
    }

    public class GH_Curve : GH_GeometricGoo<Curve>
    {
        public GH_Curve() { }
        public GH_Curve(Curve value) : base(value) { }

        public override bool CastFrom(object source)
        {
            source = GH_Convert.Unwrap(source);
            var c = GH_Convert.ToCurve(source);
            if (c == null) return false;
            m_value = c;
            return true;
        }
    }

    public class GH_Rectangle : GH_GeometricGoo<Rectangle3d>
    {
        public GH_Rectangle() { }
        public GH_Rectangle(Rectangle3d value) : base(value) { }
        public override bool IsValid => m_value.IsValid;
        public override BoundingBox Boundingbox => m_value.BoundingBox;
        public override string ToString() => FormattableString.Invariant($"Rectangle (W:{m_value.Width:0.######} x H:{m_value.Height:0.######}) at {m_value.Plane.Origin}");

        public override bool CastFrom(object source)
        {
            source = GH_Convert.Unwrap(source);
            Rectangle3d r = Rectangle3d.Unset;
            if (!GH_Convert.ToRectangle3d(source, ref r, GH_Conversion.Both)) return false;
            m_value = r;
            return true;
        }
    }

    public class GH_Transform : GH_Goo<Transform>
    {
        public GH_Transform() { m_value = Rhino.Geometry.Transform.Identity; }
        public GH_Transform(Transform value) : base(value) { }
        public override bool IsValid => m_value.IsValid;
    }

    /// <summary>
    /// With no CastFrom override, only a Mesh, after unwrapping, casts in through the base class.
    /// Grasshopper's GH_Mesh also meshes Breps and surfaces when they are cast to it.
    /// </summary>
    public class GH_Mesh : GH_GeometricGoo<Mesh>
    {
        public GH_Mesh() { }
        public GH_Mesh(Mesh value) : base(value) { }
    }

    public class GH_Brep : GH_GeometricGoo<Brep>
    {
        public GH_Brep() { }
        public GH_Brep(Brep value) : base(value) { }

        public override bool CastFrom(object source)
        {
            source = GH_Convert.Unwrap(source);
            if (source is Surface s) { m_value = s.ToBrep(); return true; }
            if (source is Curve c && Brep.CreatePlanarBreps(c, Rhino.RhinoDoc.ActiveDoc?.ModelAbsoluteTolerance ?? 0.001) is Brep[] planar && planar.Length == 1) { m_value = planar[0]; return true; }
            return base.CastFrom(source);
        }
    }

    public class GH_Surface : GH_GeometricGoo<Brep>
    {
        public GH_Surface() { }
        public GH_Surface(Brep value) : base(value) { }
        public GH_Surface(Surface value) : base(value?.ToBrep()) { }

        public override bool CastFrom(object source)
        {
            source = GH_Convert.Unwrap(source);
            if (source is Surface s) { m_value = s.ToBrep(); return true; }
            return base.CastFrom(source);
        }
    }

    public class GH_Colour : GH_Goo<Color>
    {
        public GH_Colour() { }
        public GH_Colour(Color value) : base(value) { }
        public override bool IsValid => true;

        public override bool CastFrom(object source)
        {
            source = GH_Convert.Unwrap(source);
            switch (source)
            {
                case Color c: m_value = c; return true;
                case int argb: m_value = Color.FromArgb(argb); return true;
                case string s when GH_Convert.ParseNumbers(s, out double[] n) && (n.Length == 3 || n.Length == 4):
                    m_value = n.Length == 3 ? Color.FromArgb((int)n[0], (int)n[1], (int)n[2]) : Color.FromArgb((int)n[0], (int)n[1], (int)n[2], (int)n[3]);
                    return true;
                case string s:
                    var named = Color.FromName(s.Trim());
                    if (!named.IsKnownColor) return false;
                    m_value = named;
                    return true;
            }
            return false;
        }
    }

    public class GH_Interval : GH_Goo<Interval>
    {
        public GH_Interval() { }
        public GH_Interval(Interval value) : base(value) { }
        public override bool IsValid => m_value.IsValid;

        public override bool CastFrom(object source)
        {
            source = GH_Convert.Unwrap(source);
            switch (source)
            {
                case Interval i: m_value = i; return true;
                case double d: m_value = new Interval(0, d); return true;
                case int n: m_value = new Interval(0, n); return true;
                case string s:
                    var parts = s.Split(new[] { " to ", "To" }, StringSplitOptions.None);
                    if (parts.Length == 2 && GH_Convert.ParseDouble(parts[0], out double a) && GH_Convert.ParseDouble(parts[1], out double b)) { m_value = new Interval(a, b); return true; }
                    if (GH_Convert.ParseDouble(s, out double e)) { m_value = new Interval(0, e); return true; }
                    return false;
            }
            return false;
        }
    }

    public class GH_Time : GH_Goo<DateTime>
    {
        public GH_Time() { }
        public GH_Time(DateTime value) : base(value) { }
        public override bool IsValid => true;

        public override bool CastFrom(object source)
        {
            source = GH_Convert.Unwrap(source);
            switch (source)
            {
                case DateTime t: m_value = t; return true;
                case string s when GH_Convert.TryParsePureTime(s, out m_value): return true;
                case string s: return DateTime.TryParse(s, CultureInfo.InvariantCulture, DateTimeStyles.None, out m_value);
            }
            return false;
        }
    }

    /// <summary>Wraps any value that has no goo type of its own.</summary>
    public class GH_ObjectWrapper : GH_Goo<object>
    {
        public GH_ObjectWrapper() { }
        public GH_ObjectWrapper(object value) : base(value) { }

        public override bool CastFrom(object source)
        {
            m_value = GH_Convert.Unwrap(source);
            return true;
        }
    }
}
