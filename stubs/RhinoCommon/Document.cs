// Stand-in for the CAD host's RhinoCommon API: documents, their object/layer/view tables, units.
using System;
using System.Collections;
using System.Collections.Generic;
using System.Drawing;
using Rhino.Display;
using Rhino.DocObjects;
using Rhino.DocObjects.Tables;
using Rhino.Geometry;
using Rhino.UI;

namespace Rhino
{
    public enum UnitSystem
    {
        None,
        Microns,
        Millimeters,
        Centimeters,
        Meters,
        Kilometers,
        /// <summary>
        /// Inches, Feet and Miles are numbered 6, 7 and 8 here, whereas RhinoCommon gives them 8, 9
        /// and 10, so these values differ from the real ones once cast to an integer or stored.
        /// </summary>
        Inches,
        Feet,
        Miles
    }

    public static class RhinoMath
    {
        /// <summary>Marks an unset coordinate (Point3d.Unset).</summary>
        public const double UnsetValue = -1.23432101234321e+308;

        /// <summary>Absolute tolerance used for "closed" and "coincident" tests.</summary>
        public const double ZeroTolerance = 2.3283064365386963e-10;

        public static bool IsValidDouble(double x) => x > UnsetValue && x < -UnsetValue;

        /// <summary>
        /// Factor that converts a length in <paramref name="from"/> units to <paramref name="to"/>
        /// units; 1 for the same system, NaN when either system has no length.
        /// </summary>
        public static double UnitScale(UnitSystem from, UnitSystem to)
        {
            if (from == to)
            {
                return 1.0;
            }
            double a = Meters(from), b = Meters(to);
            return double.IsNaN(a) || double.IsNaN(b) ? double.NaN : a / b;
        }

        static double Meters(UnitSystem u)
        {
            switch (u)
            {
                case UnitSystem.Microns: return 1e-6;
                case UnitSystem.Millimeters: return 1e-3;
                case UnitSystem.Centimeters: return 1e-2;
                case UnitSystem.Meters: return 1.0;
                case UnitSystem.Kilometers: return 1e3;
                case UnitSystem.Inches: return 0.0254;
                case UnitSystem.Feet: return 0.3048;
                case UnitSystem.Miles: return 1609.344;
                default: return double.NaN;
            }
        }
    }

    public class DocumentEventArgs : EventArgs
    {
        public DocumentEventArgs(RhinoDoc doc)
        {
            Document = doc;
            DocumentSerialNumber = doc.RuntimeSerialNumber;
        }

        public RhinoDoc Document { get; }
        public uint DocumentSerialNumber { get; }
    }

    /// <summary>Stand-in only: one BeginUndoRecord/EndUndoRecord pair, kept for inspection.</summary>
    public sealed class UndoRecord
    {
        internal UndoRecord(uint serialNumber, string description)
        {
            SerialNumber = serialNumber;
            Description = description;
        }

        public uint SerialNumber { get; }
        public string Description { get; }
        public bool Ended { get; internal set; }
    }

    public sealed class RhinoDoc
    {
        static readonly object s_lock = new object();
        static readonly Dictionary<uint, RhinoDoc> s_open = new Dictionary<uint, RhinoDoc>();
        static uint s_nextSerial;
        static volatile RhinoDoc s_active;

        readonly List<UndoRecord> _undo = new List<UndoRecord>();
        uint _nextUndo;

        RhinoDoc(uint serial, UnitSystem units)
        {
            RuntimeSerialNumber = serial;
            ModelUnitSystem = units;
            Objects = new ObjectTable(this);
            Layers = new LayerTable();
            Views = new ViewTable(this);
        }

        /// <summary>
        /// Stand-in only (the host does this): opens a new document with a new runtime serial
        /// number and makes it the active document.
        /// </summary>
        public static RhinoDoc Create(UnitSystem units)
        {
            RhinoDoc doc;
            lock (s_lock)
            {
                doc = new RhinoDoc(++s_nextSerial, units);
                s_open[doc.RuntimeSerialNumber] = doc;
            }
            ActiveDoc = doc;
            return doc;
        }

        /// <summary>Settable so the host (or a test) can switch documents.</summary>
        public static RhinoDoc ActiveDoc
        {
            get { return s_active; }
            set { s_active = value; }
        }

        public static event EventHandler<DocumentEventArgs> CloseDocument;

        /// <summary>The open document with that serial number, or null once it is closed.</summary>
        public static RhinoDoc FromRuntimeSerialNumber(uint serialNumber)
        {
            lock (s_lock)
            {
                return s_open.TryGetValue(serialNumber, out RhinoDoc doc) ? doc : null;
            }
        }

        public uint RuntimeSerialNumber { get; }
        public UnitSystem ModelUnitSystem { get; set; }
        public ObjectTable Objects { get; }
        public LayerTable Layers { get; }
        public ViewTable Views { get; }

        public bool IsOpen
        {
            get
            {
                lock (s_lock)
                {
                    return s_open.ContainsKey(RuntimeSerialNumber);
                }
            }
        }

        /// <summary>Stand-in only: every undo record begun in this document, in order.</summary>
        public IReadOnlyList<UndoRecord> UndoRecords => _undo;

        /// <summary>Returns the record's serial number, or 0 while another record is still open.</summary>
        public uint BeginUndoRecord(string description)
        {
            if (_undo.Count > 0 && !_undo[_undo.Count - 1].Ended)
            {
                return 0;
            }
            var record = new UndoRecord(++_nextUndo, description);
            _undo.Add(record);
            return record.SerialNumber;
        }

        public bool EndUndoRecord(uint undoRecordSerialNumber)
        {
            UndoRecord open = _undo.Count > 0 ? _undo[_undo.Count - 1] : null;
            if (open == null || open.Ended || open.SerialNumber != undoRecordSerialNumber)
            {
                return false;
            }
            open.Ended = true;
            return true;
        }

        public ObjectAttributes CreateDefaultAttributes()
        {
            return new ObjectAttributes { LayerIndex = Layers.CurrentLayerIndex };
        }

        /// <summary>
        /// Stand-in only: closes the document. Its panels get PanelClosing(serial, true), then
        /// CloseDocument is raised (the document is still found by serial during the event), then
        /// it is forgotten and, if it was active, ActiveDoc becomes null.
        /// </summary>
        public void Close()
        {
            if (!IsOpen)
            {
                return;
            }
            Panels.OnDocumentClosing(RuntimeSerialNumber);
            CloseDocument?.Invoke(this, new DocumentEventArgs(this));
            lock (s_lock)
            {
                s_open.Remove(RuntimeSerialNumber);
            }
            if (ReferenceEquals(s_active, this))
            {
                s_active = null;
            }
        }
    }
}

namespace Rhino.DocObjects
{
    [Flags]
    public enum ObjectType : uint
    {
        None = 0,
        Point = 1,
        PointSet = 2,
        Curve = 4,
        AnyObject = 0xFFFFFFFF
    }

    public class ObjectAttributes
    {
        readonly Dictionary<string, string> _userStrings = new Dictionary<string, string>();

        public int LayerIndex { get; set; }

        public bool SetUserString(string key, string value)
        {
            if (string.IsNullOrEmpty(key))
            {
                return false;
            }
            if (value == null)
            {
                _userStrings.Remove(key);
            }
            else
            {
                _userStrings[key] = value;
            }
            return true;
        }

        public string GetUserString(string key)
        {
            return key != null && _userStrings.TryGetValue(key, out string value) ? value : null;
        }

        public ObjectAttributes Duplicate()
        {
            var copy = new ObjectAttributes { LayerIndex = LayerIndex };
            foreach (KeyValuePair<string, string> kv in _userStrings)
            {
                copy._userStrings[kv.Key] = kv.Value;
            }
            return copy;
        }
    }

    public class Layer
    {
        public string Name { get; set; }
        public Color Color { get; set; } = Color.Black;
        public int Index { get; internal set; } = -1;
        /// <summary>
        /// FullPath is only the name here, because this stub has no parent layers; in RhinoCommon a
        /// nested layer's full path joins its parents' names with "::".
        /// </summary>
        public string FullPath => Name;
    }

    /// <summary>An object of a document's object table.</summary>
    public class RhinoObject
    {
        internal RhinoObject(Guid id, GeometryBase geometry, ObjectAttributes attributes)
        {
            Id = id;
            Geometry = geometry;
            Attributes = attributes;
        }

        public Guid Id { get; }
        public GeometryBase Geometry { get; }
        public ObjectAttributes Attributes { get; }
        public ObjectType ObjectType => Geometry.ObjectType;
        /// <summary>
        /// This is a bool property that only Select and UnselectAll change, whereas RhinoCommon's
        /// IsSelected is a method that takes checkSubObjects and returns 0, 1 or 2.
        /// </summary>
        public bool IsSelected { get; internal set; }
    }

    public class ObjRef
    {
        readonly RhinoObject _object;

        public ObjRef(RhinoObject rhinoObject)
        {
            _object = rhinoObject;
        }

        public Guid ObjectId => _object == null ? Guid.Empty : _object.Id;

        public RhinoObject Object() => _object;

        public GeometryBase Geometry() => _object?.Geometry;

        public Rhino.Geometry.Point Point() => _object?.Geometry as Rhino.Geometry.Point;

        public Rhino.Geometry.PointCloud PointCloud() => _object?.Geometry as Rhino.Geometry.PointCloud;
    }
}

namespace Rhino.DocObjects.Tables
{
    public sealed class ObjectTable : IEnumerable<RhinoObject>
    {
        readonly RhinoDoc _doc;
        readonly List<RhinoObject> _objects = new List<RhinoObject>();

        internal ObjectTable(RhinoDoc doc)
        {
            _doc = doc;
        }

        public RhinoDoc Document => _doc;
        public int Count => _objects.Count;

        public Guid AddPoint(Point3d point) => Add(new Rhino.Geometry.Point(point), null);

        public Guid AddPoint(Point3d point, ObjectAttributes attributes) => Add(new Rhino.Geometry.Point(point), attributes);

        public Guid AddPointCloud(PointCloud cloud) => Add(cloud?.Duplicate(), null);

        public Guid AddPointCloud(IEnumerable<Point3d> points) => points == null ? Guid.Empty : Add(new PointCloud(points), null);

        public Guid AddCurve(Curve curve) => Add(curve?.DuplicateCurve(), null);

        public Guid AddCurve(Curve curve, ObjectAttributes attributes) => Add(curve?.DuplicateCurve(), attributes);

        /// <summary>The document keeps its own copy of the geometry and attributes.</summary>
        Guid Add(GeometryBase geometry, ObjectAttributes attributes)
        {
            if (geometry == null || !geometry.IsValid)
            {
                return Guid.Empty;
            }
            ObjectAttributes attr = attributes != null ? attributes.Duplicate() : _doc.CreateDefaultAttributes();
            var obj = new RhinoObject(Guid.NewGuid(), geometry, attr);
            _objects.Add(obj);
            return obj.Id;
        }

        public RhinoObject Find(Guid id) => _objects.Find(o => o.Id == id);

        public bool Select(Guid id)
        {
            RhinoObject obj = Find(id);
            if (obj == null)
            {
                return false;
            }
            obj.IsSelected = true;
            return true;
        }

        public int UnselectAll()
        {
            int n = 0;
            foreach (RhinoObject obj in _objects)
            {
                if (obj.IsSelected)
                {
                    obj.IsSelected = false;
                    n++;
                }
            }
            return n;
        }

        public IEnumerable<RhinoObject> GetSelectedObjects() => _objects.FindAll(o => o.IsSelected);

        public IEnumerator<RhinoObject> GetEnumerator() => _objects.GetEnumerator();

        IEnumerator IEnumerable.GetEnumerator() => GetEnumerator();
    }

    public sealed class LayerTable : IEnumerable<Layer>
    {
        readonly List<Layer> _layers = new List<Layer>();

        internal LayerTable()
        {
            Add(new Layer { Name = "Default" });
        }

        public int Count => _layers.Count;
        public int CurrentLayerIndex { get; set; }
        public Layer this[int index] => _layers[index];

        public int FindByFullPath(string layerPath, int notFoundReturnValue)
        {
            int i = _layers.FindIndex(l => string.Equals(l.FullPath, layerPath, StringComparison.OrdinalIgnoreCase));
            return i >= 0 ? i : notFoundReturnValue;
        }

        /// <summary>Index of the new layer, or -1 for a missing or already used name.</summary>
        public int Add(Layer layer)
        {
            if (layer == null || string.IsNullOrEmpty(layer.Name) || FindByFullPath(layer.Name, -1) >= 0)
            {
                return -1;
            }
            layer.Index = _layers.Count;
            _layers.Add(layer);
            return layer.Index;
        }

        public IEnumerator<Layer> GetEnumerator() => _layers.GetEnumerator();

        IEnumerator IEnumerable.GetEnumerator() => GetEnumerator();
    }

    /// <summary>One view per document.</summary>
    public sealed class ViewTable
    {
        internal ViewTable(RhinoDoc doc)
        {
            ActiveView = new RhinoView(doc);
        }

        /// <summary>Settable so the host (or a test) can remove the view.</summary>
        public RhinoView ActiveView { get; set; }

        public void Redraw()
        {
            ActiveView?.Redraw();
        }
    }
}
