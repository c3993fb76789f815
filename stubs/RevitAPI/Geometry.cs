// Stand-in for Revit's API (Autodesk.Revit.DB geometry), written for this add-in: Revit only runs
// inside Revit, so these plain classes hold a model's geometry in memory and compute from it.
using System;
using System.Collections;
using System.Collections.Generic;
using System.Linq;

namespace Autodesk.Revit.DB
{
    public class XYZ
    {
        public XYZ(double x, double y, double z)
        {
            X = x;
            Y = y;
            Z = z;
        }

        public double X { get; }
        public double Y { get; }
        public double Z { get; }

        public static XYZ Zero { get { return new XYZ(0, 0, 0); } }

        public static XYZ operator +(XYZ a, XYZ b)
        {
            return new XYZ(a.X + b.X, a.Y + b.Y, a.Z + b.Z);
        }

        public static XYZ operator *(double f, XYZ a)
        {
            return new XYZ(f * a.X, f * a.Y, f * a.Z);
        }

        public bool IsAlmostEqualTo(XYZ other)
        {
            return Math.Abs(X - other.X) < 1e-9 && Math.Abs(Y - other.Y) < 1e-9 && Math.Abs(Z - other.Z) < 1e-9;
        }

        public override string ToString()
        {
            return string.Format(System.Globalization.CultureInfo.InvariantCulture, "({0}, {1}, {2})", X, Y, Z);
        }
    }

    public class Transform
    {
        public XYZ BasisX { get; set; } = new XYZ(1, 0, 0);
        public XYZ BasisY { get; set; } = new XYZ(0, 1, 0);
        public XYZ BasisZ { get; set; } = new XYZ(0, 0, 1);
        public XYZ Origin { get; set; } = XYZ.Zero;

        public static Transform Identity { get { return new Transform(); } }

        public static Transform CreateTranslation(XYZ vector)
        {
            return new Transform { Origin = vector };
        }

        public XYZ OfVector(XYZ v)
        {
            return v.X * BasisX + v.Y * BasisY + v.Z * BasisZ;
        }

        public XYZ OfPoint(XYZ p)
        {
            return OfVector(p) + Origin;
        }

        /// <summary>
        /// This transform applied after the given one.
        /// </summary>
        public Transform Multiply(Transform right)
        {
            return new Transform { BasisX = OfVector(right.BasisX), BasisY = OfVector(right.BasisY), BasisZ = OfVector(right.BasisZ), Origin = OfPoint(right.Origin) };
        }

        public bool AlmostEqual(Transform other)
        {
            return BasisX.IsAlmostEqualTo(other.BasisX) && BasisY.IsAlmostEqualTo(other.BasisY) && BasisZ.IsAlmostEqualTo(other.BasisZ) && Origin.IsAlmostEqualTo(other.Origin);
        }
    }

    public class BoundingBoxXYZ
    {
        public XYZ Min { get; set; }
        public XYZ Max { get; set; }
    }

    public enum Visibility
    {
        Invisible = 0,
        Visible = 1
    }

    public class Options
    {
        public bool ComputeReferences { get; set; }
        public View View { get; set; }
        public bool IncludeNonVisibleObjects { get; set; }
    }

    public abstract class GeometryObject
    {
        public Visibility Visibility { get; set; } = Visibility.Visible;
        public ElementId GraphicsStyleId { get; set; } = ElementId.InvalidElementId;
    }

    public class GeometryElement : GeometryObject, IEnumerable<GeometryObject>
    {
        private readonly List<GeometryObject> m_objects;

        public GeometryElement(IEnumerable<GeometryObject> objects)
        {
            m_objects = objects.ToList();
        }

        public IEnumerator<GeometryObject> GetEnumerator()
        {
            return m_objects.GetEnumerator();
        }

        IEnumerator IEnumerable.GetEnumerator()
        {
            return GetEnumerator();
        }
    }

    public class GeometryInstance : GeometryObject
    {
        public GeometryInstance(Element symbol, Transform transform)
        {
            Symbol = symbol;
            Transform = transform;
        }

        public Element Symbol { get; }
        public Transform Transform { get; }
    }

    public class MeshTriangle
    {
        private readonly uint[] m_indices;

        internal MeshTriangle(uint[] indices)
        {
            m_indices = indices;
        }

        public uint get_Index(int i)
        {
            return m_indices[i];
        }
    }

    public class Mesh : GeometryObject
    {
        private readonly List<uint[]> m_triangles = new List<uint[]>();

        /// <summary>
        /// Takes the vertices and a flat list of vertex indices, three per triangle.
        /// </summary>
        public Mesh(IList<XYZ> vertices, IList<int> indices)
        {
            Vertices = vertices;
            for (int i = 0; i + 2 < indices.Count; i += 3)
            {
                m_triangles.Add(new uint[] { (uint)indices[i], (uint)indices[i + 1], (uint)indices[i + 2] });
            }
        }

        public IList<XYZ> Vertices { get; }
        public int NumTriangles { get { return m_triangles.Count; } }
        public ElementId MaterialElementId { get; set; } = ElementId.InvalidElementId;

        public MeshTriangle get_Triangle(int i)
        {
            return new MeshTriangle(m_triangles[i]);
        }
    }

    /// <summary>
    /// A planar face bounded by one polygon; it triangulates as a fan from its first vertex.
    /// </summary>
    public class Face : GeometryObject
    {
        private readonly IList<XYZ> m_loop;

        public Face(IList<XYZ> loop)
        {
            m_loop = loop;
        }

        public ElementId MaterialElementId { get; set; } = ElementId.InvalidElementId;

        public Mesh Triangulate()
        {
            List<int> indices = new List<int>();
            // A loop of n points gives n-2 triangles: four points give 0,1,2 and 0,2,3. Revit
            // triangulates faces of any shape, including curved ones and ones with holes, which a
            // fan from one corner does not.
            for (int i = 1; i + 1 < m_loop.Count; i++)
            {
                indices.AddRange(new int[] { 0, i, i + 1 });
            }
            return new Mesh(m_loop, indices) { MaterialElementId = MaterialElementId };
        }
    }

    public class FaceArray : IEnumerable<Face>
    {
        private readonly List<Face> m_faces;

        public FaceArray(IEnumerable<Face> faces)
        {
            m_faces = faces.ToList();
        }

        public bool IsEmpty { get { return m_faces.Count == 0; } }

        public IEnumerator<Face> GetEnumerator()
        {
            return m_faces.GetEnumerator();
        }

        IEnumerator IEnumerable.GetEnumerator()
        {
            return GetEnumerator();
        }
    }

    public class Solid : GeometryObject
    {
        public Solid(IEnumerable<Face> faces)
        {
            Faces = new FaceArray(faces);
        }

        public FaceArray Faces { get; }
    }

    public class PolyLine : GeometryObject
    {
        private readonly IList<XYZ> m_points;

        private PolyLine(IList<XYZ> points)
        {
            m_points = points;
        }

        public static PolyLine Create(IList<XYZ> points)
        {
            return new PolyLine(points);
        }

        public int NumberOfCoordinates { get { return m_points.Count; } }

        public XYZ GetCoordinate(int i)
        {
            return m_points[i];
        }
    }

    public abstract class Curve : GeometryObject
    {
        public bool IsBound { get; protected set; } = true;

        /// <summary>
        /// The point at parameter t of the curve's own definition.
        /// </summary>
        protected abstract XYZ Evaluate(double t);

        protected double m_start;
        protected double m_end;

        public XYZ GetEndPoint(int index)
        {
            if (!IsBound)
            {
                throw new InvalidOperationException("The curve is unbound.");
            }
            return Evaluate(index == 0 ? m_start : m_end);
        }

        /// <summary>
        /// Points along the curve, one segment for every 15 degrees of arc (a line gives its two
        /// end points).
        /// </summary>
        public virtual IList<XYZ> Tessellate()
        {
            if (!IsBound)
            {
                throw new InvalidOperationException("An unbound curve cannot be tessellated.");
            }
            // Unlike Revit, where the point count follows its own tolerance, the step here is
            // fixed at pi/12 of parameter. A half arc from 0 to pi gives 12 segments and 13
            // points, and at least 2 segments are always made, so even a very short arc gives 3
            // points.
            int segments = Math.Max(2, (int)Math.Ceiling(Math.Abs(m_end - m_start) / (Math.PI / 12)));
            List<XYZ> points = new List<XYZ>();
            for (int i = 0; i <= segments; i++)
            {
                points.Add(Evaluate(m_start + (m_end - m_start) * i / segments));
            }
            return points;
        }
    }

    public class Line : Curve
    {
        private XYZ m_origin;
        private XYZ m_direction;

        public static Line CreateBound(XYZ start, XYZ end)
        {
            // The end is stored as a direction from start, so parameter 0 gives start and 1 gives
            // end. No length check is made here, while Revit throws when the two points are closer
            // than its short-curve tolerance.
            return new Line { m_origin = start, m_direction = end + (-1.0 * start), m_start = 0, m_end = 1 };
        }

        public static Line CreateUnbound(XYZ origin, XYZ direction)
        {
            return new Line { m_origin = origin, m_direction = direction, IsBound = false };
        }

        protected override XYZ Evaluate(double t)
        {
            return m_origin + t * m_direction;
        }

        public override IList<XYZ> Tessellate()
        {
            return new List<XYZ> { GetEndPoint(0), GetEndPoint(1) };
        }
    }

    public class Ellipse : Curve
    {
        private XYZ m_center;
        private double m_xRadius;
        private double m_yRadius;
        private XYZ m_xAxis;
        private XYZ m_yAxis;

        public static Ellipse CreateCurve(XYZ center, double xRadius, double yRadius, XYZ xAxis, XYZ yAxis, double startParameter, double endParameter)
        {
            return new Ellipse { m_center = center, m_xRadius = xRadius, m_yRadius = yRadius, m_xAxis = xAxis, m_yAxis = yAxis, m_start = startParameter, m_end = endParameter };
        }

        protected override XYZ Evaluate(double t)
        {
            return m_center + (m_xRadius * Math.Cos(t)) * m_xAxis + (m_yRadius * Math.Sin(t)) * m_yAxis;
        }
    }

    public class Arc : Curve
    {
        private XYZ m_center;
        private double m_radius;
        private XYZ m_xAxis;
        private XYZ m_yAxis;

        public static Arc Create(XYZ center, double radius, double startAngle, double endAngle, XYZ xAxis, XYZ yAxis)
        {
            // The axes are used as given. Revit requires unit, perpendicular axes and throws
            // otherwise, while here any other axes skew or scale the arc.
            return new Arc { m_center = center, m_radius = radius, m_xAxis = xAxis, m_yAxis = yAxis, m_start = startAngle, m_end = endAngle };
        }

        protected override XYZ Evaluate(double t)
        {
            return m_center + (m_radius * Math.Cos(t)) * m_xAxis + (m_radius * Math.Sin(t)) * m_yAxis;
        }
    }
}
