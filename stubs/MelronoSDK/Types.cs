// Stand-in for the Garsato importer SDK, written for this add-in: the value types, enums and
// version numbers the exporter hands to CMelrono3DImporterInterface.
using System;
using System.Collections.Generic;
using System.Globalization;
using System.Linq;
using System.Text;
using System.Xml;
using System.Xml.Linq;
using static MELRONO.SPXml;

namespace MELRONO
{
    public enum CMelronoUserFieldType { MELRONO_UF_TYPE_ALPHA, MELRONO_UF_TYPE_FLOAT, MELRONO_UF_TYPE_INTEGER, MELRONO_UF_TYPE_BOOLEAN }

    public enum CMelronoExternalDistanceUnitType
    {
        MelronoMeasurementUnitMillimeter,
        MelronoMeasurementUnitCentimeter,
        MelronoMeasurementUnitMeter,
        MelronoMeasurementUnitInch,
        MelronoMeasurementUnitFoot
    }

    public enum CMelronoCameraProjectionMode { MELRONO_CPM_PERSPECTIVE, MELRONO_CPM_ORTHOGRAPHIC }

    public enum CMelronoFilterPolarity { MELRONO_FP_INCLUDE, MELRONO_FP_EXCLUDE }

    // The settings dialog stores the position in this list: keep the values consecutive from 0.
    public enum CMelronoResourceType { RESOURCE_TYPE_OTHER = 0, RESOURCE_TYPE_LABOUR, RESOURCE_TYPE_MATERIAL, RESOURCE_TYPE_EQUIPMENT }

    public static class CMelronoProductVersion
    {
        public static int MAJOR()
        {
            return 1;
        }

        public static int MINOR()
        {
            return 0;
        }

        public static int PATCH()
        {
            return 0;
        }

        public static int BUILD_NUMBER()
        {
            return 0;
        }
    }

    public class CMelronoString
    {
        internal readonly string m_value;

        public CMelronoString(string value)
        {
            m_value = value ?? "";
        }

        internal static string Of(CMelronoString s)
        {
            return s == null ? "" : s.m_value;
        }
    }

    // 0 is the NULL id; the importer numbers everything it is given from 1 up.
    public class CMelronoID : IEquatable<CMelronoID>
    {
        internal readonly long m_value;

        public CMelronoID()
        {
        }

        internal CMelronoID(long value)
        {
            m_value = value;
        }

        public bool isValid()
        {
            return m_value > 0;
        }

        public bool isNULL()
        {
            return m_value == 0;
        }

        public bool Equals(CMelronoID other)
        {
            return !ReferenceEquals(other, null) && other.m_value == m_value;
        }

        public override bool Equals(object obj)
        {
            return Equals(obj as CMelronoID);
        }

        public override int GetHashCode()
        {
            return m_value.GetHashCode();
        }
    }

    // Row-major 4x4, translation in the last row.
    public class CMelronoTransform
    {
        internal readonly float[] m_m;

        public CMelronoTransform()
        {
            m_m = new float[] { 1, 0, 0, 0, 0, 1, 0, 0, 0, 0, 1, 0, 0, 0, 0, 1 };
        }

        public CMelronoTransform(float m00, float m01, float m02, float m03, float m10, float m11, float m12, float m13,
                                 float m20, float m21, float m22, float m23, float m30, float m31, float m32, float m33)
        {
            m_m = new float[] { m00, m01, m02, m03, m10, m11, m12, m13, m20, m21, m22, m23, m30, m31, m32, m33 };
        }
    }

    public class CMelronoColorRGB
    {
        internal readonly float[] m_rgb;

        public CMelronoColorRGB(float r, float g, float b)
        {
            m_rgb = new float[] { r, g, b };
        }
    }

    public class CMelronoMaterial
    {
        internal CMelronoColorRGB m_diffuse;
        internal CMelronoColorRGB m_transmission;

        public void setDiffuse(CMelronoColorRGB color)
        {
            m_diffuse = color;
        }

        public void setTransmission(CMelronoColorRGB color)
        {
            m_transmission = color;
        }
    }

    public class CMelronoPoint3D
    {
        internal readonly float m_x, m_y, m_z;

        public CMelronoPoint3D(float x, float y, float z)
        {
            m_x = x;
            m_y = y;
            m_z = z;
        }
    }

    public class CMelronoPoint3DArray
    {
        internal CMelronoPoint3D[] m_points = new CMelronoPoint3D[0];

        public void SetSize(int size)
        {
            if (size < 0)
                throw new ArgumentOutOfRangeException("size");
            Array.Resize(ref m_points, size);
        }

        public void set(int index, CMelronoPoint3D point)
        {
            if (index < 0 || index >= m_points.Length)
                throw new ArgumentOutOfRangeException("index");
            m_points[index] = point;
        }

        // A slot never set reads as the origin.
        internal XElement[] ToXml()
        {
            return m_points.Select(p => Point("Point", p ?? new CMelronoPoint3D(0, 0, 0))).ToArray();
        }
    }

    public class CMelronoIntArray
    {
        internal readonly int[] m_values;

        public CMelronoIntArray()
        {
            m_values = new int[0];
        }

        public CMelronoIntArray(List<int> values)
        {
            m_values = values == null ? new int[0] : values.ToArray();
        }
    }

    // Facets are runs of "vertex count, then that many vertex indices".
    public class CMelronoShell
    {
        internal readonly XElement m_xml;

        public CMelronoShell(CMelronoPoint3DArray points, CMelronoIntArray facets)
        {
            int n = points.m_points.Length;
            int[] runs = facets.m_values;
            List<XElement> facetXml = new List<XElement>();
            for (int pos = 0; pos < runs.Length; pos += runs[pos] + 1)
            {
                if (runs[pos] < 3 || pos + runs[pos] >= runs.Length)
                    throw new ArgumentException("Malformed facet run at position " + pos + ".", "facets");
                int[] facet = new int[runs[pos]];
                Array.Copy(runs, pos + 1, facet, 0, facet.Length);
                if (facet.Any(i => i < 0 || i >= n))
                    throw new ArgumentException("A facet index is outside the point list.", "facets");
                facetXml.Add(new XElement("Facet", string.Join(" ", facet.Select(i => N(i)))));
            }
            m_xml = new XElement("Shell", Num("points", n), Num("facets", facetXml.Count),
                                 points.ToXml(), facetXml);
        }
    }

    public class CMelronoPolyline
    {
        internal readonly XElement m_xml;

        public CMelronoPolyline(CMelronoPoint3DArray points)
        {
            if (points.m_points.Length < 2)
                throw new ArgumentException("A polyline needs at least two points.", "points");
            m_xml = new XElement("Polyline", points.ToXml());
        }

        public CMelronoPolyline(CMelronoPoint3D p1, CMelronoPoint3D p2)
        {
            m_xml = new XElement("Polyline", Point("Point", p1), Point("Point", p2));
        }
    }

    public class CMelronoInclude
    {
        internal readonly CMelronoID m_ref;

        public CMelronoInclude(CMelronoID libraryEntity)
        {
            m_ref = libraryEntity;
        }
    }

    public class CMelronoViewpointCamera
    {
        internal CMelronoPoint3D m_position = new CMelronoPoint3D(0, 0, 0);
        internal CMelronoPoint3D m_up = new CMelronoPoint3D(0, 0, 1);
        internal CMelronoPoint3D m_forwards = new CMelronoPoint3D(0, 1, 0);
        internal CMelronoCameraProjectionMode m_mode;

        public void setPosition(CMelronoPoint3D p)
        {
            m_position = p;
        }

        public void setUp(CMelronoPoint3D p)
        {
            m_up = p;
        }

        public void setForwards(CMelronoPoint3D p)
        {
            m_forwards = p;
        }

        public void setProjectionMode(CMelronoCameraProjectionMode mode)
        {
            m_mode = mode;
        }
    }

    public class CMelronoViewpoint
    {
        internal string m_name = "";
        internal bool m_isViewpoint, m_isFocusTime;
        internal XElement m_camera;
        internal readonly List<CMelronoID> m_cuttingPlanes = new List<CMelronoID>();

        public void setName(CMelronoString name)
        {
            m_name = CMelronoString.Of(name);
        }

        public void setIsViewpoint(bool value)
        {
            m_isViewpoint = value;
        }

        public void setIsFocusTime(bool value)
        {
            m_isFocusTime = value;
        }

        public void setViewpoint(CMelronoViewpointCamera camera)
        {
            m_camera = Camera(camera);
        }

        public void addCuttingPlaneID(CMelronoID id)
        {
            m_cuttingPlanes.Add(id);
        }
    }

    public class CMelronoCuttingPlane
    {
        internal string m_name = "";
        internal CMelronoTransform m_transform = new CMelronoTransform();
        internal bool m_showManipulator;

        public void setName(CMelronoString name)
        {
            m_name = CMelronoString.Of(name);
        }

        public void setTransform(CMelronoTransform t)
        {
            m_transform = t;
        }

        public void setShowManipulator(bool show)
        {
            m_showManipulator = show;
        }
    }

    public class CMelrono3DSubFilter
    {
        internal bool m_inUse;
        internal CMelronoFilterPolarity m_polarity;

        public void setInUse(bool inUse)
        {
            m_inUse = inUse;
        }

        public void setPolarity(CMelronoFilterPolarity polarity)
        {
            m_polarity = polarity;
        }
    }

    public class CMelrono3DFilter
    {
        internal string m_name = "";
        internal CMelronoFilterPolarity m_polarity;
        internal XElement m_sub;

        public void setName(CMelronoString name)
        {
            m_name = CMelronoString.Of(name);
        }

        public void setPolarity(CMelronoFilterPolarity polarity)
        {
            m_polarity = polarity;
        }

        public void set3DFilter(CMelrono3DSubFilter sub)
        {
            m_sub = sub == null ? null : new XElement("SubFilter", new XAttribute("inUse", sub.m_inUse),
                                                      new XAttribute("polarity", sub.m_polarity));
        }
    }

    // The XML pieces the importer builds at the moment of each call, so later changes to the
    // caller's objects do not leak in.
    internal static class SPXml
    {
        public static string F(float f)
        {
            return f.ToString("R", CultureInfo.InvariantCulture);
        }

        public static string N(long n)
        {
            return n.ToString(CultureInfo.InvariantCulture);
        }

        public static XAttribute Num(string name, long n)
        {
            return new XAttribute(name, N(n));
        }

        // null (which XElement skips) when there is nothing to write.
        public static XAttribute Attr(string name, string value, bool skipEmpty = false)
        {
            return value == null || (skipEmpty && value.Length == 0) ? null : new XAttribute(name, Clean(value));
        }

        public static XElement Point(string element, CMelronoPoint3D p)
        {
            return new XElement(element, new XAttribute("x", F(p.m_x)), new XAttribute("y", F(p.m_y)), new XAttribute("z", F(p.m_z)));
        }

        public static XElement Transform(CMelronoTransform t)
        {
            return new XElement("Transform", string.Join(" ", t.m_m.Select(F)));
        }

        public static XElement Material(string element, CMelronoMaterial m)
        {
            return m == null ? null : new XElement(element, Attr("diffuse", Rgb(m.m_diffuse)), Attr("transmission", Rgb(m.m_transmission)));
        }

        public static XElement Camera(CMelronoViewpointCamera c)
        {
            return c == null ? null : new XElement("Camera", new XAttribute("projection", c.m_mode),
                Point("Position", c.m_position), Point("Up", c.m_up), Point("Forwards", c.m_forwards));
        }

        private static string Rgb(CMelronoColorRGB c)
        {
            return c == null ? null : string.Join(" ", c.m_rgb.Select(F));
        }

        // Characters XML cannot hold (control characters, lone surrogates) become U+FFFD.
        public static string Clean(string s)
        {
            StringBuilder sb = new StringBuilder(s.Length);
            for (int i = 0; i < s.Length; i++)
            {
                if (char.IsHighSurrogate(s[i]) && i + 1 < s.Length && char.IsLowSurrogate(s[i + 1]))
                    sb.Append(s[i]).Append(s[++i]);
                else
                    sb.Append(XmlConvert.IsXmlChar(s[i]) ? s[i] : '\uFFFD');
            }
            return sb.ToString();
        }
    }
}
