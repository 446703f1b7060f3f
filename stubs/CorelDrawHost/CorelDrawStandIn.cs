// Stand-in for CorelDRAW's automation objects: CorelDRAW can't be had here. It holds only the
// members that CorelHostBridge calls and does their work on its own small drawing model. Members
// that take a host object (a colour, a layer, a curve) take it as object, as IDispatch does.
using System;
using System.Collections;
using System.Collections.Generic;
using System.Linq;
using System.Xml.Linq;

namespace CorelDrawHost
{
    public sealed class Application
    {
        private readonly List<Palette> _opened = new List<Palette>();

        public Application(Document document)
        {
            ActiveDocument = document;
            Palettes = new Palettes(_opened);
        }

        /// <summary>
        /// A fixed name and version 1.0, where CorelDRAW reports its own product name and installed
        /// version.
        /// </summary>
        public string Name { get { return "CorelDRAW stand-in"; } }
        public int VersionMajor { get { return 1; } }
        public int VersionMinor { get { return 0; } }
        public Document ActiveDocument { get; }
        public Layer ActiveLayer { get { return ActiveDocument == null ? null : ActiveDocument.ActivePage.ActiveLayer; } }
        public Palettes Palettes { get; }

        public Color CreateRGBColor(int red, int green, int blue)
        {
            return new Color("RGB", null, red, green, blue);
        }

        public Color CreateCMYKColor(int cyan, int magenta, int yellow, int black)
        {
            return new Color("CMYK", null, cyan, magenta, yellow, black);
        }

        /// <summary>
        /// Only an ink of a palette that was opened gives a spot colour.
        /// </summary>
        public Color CreateSpotColorByName(string paletteIdentifier, string name, int tint)
        {
            Palette palette = _opened.FirstOrDefault(p => p.Identifier == paletteIdentifier);
            if (palette == null) throw new ArgumentException("Palette not open: " + paletteIdentifier);
            if (!palette.Inks.Contains(name)) throw new ArgumentException("No ink " + name + " in palette " + palette.Name);
            return new Color("Spot", name, tint);
        }

        /// <summary>
        /// The document argument is ignored and the curve starts empty; CorelDRAW creates the curve
        /// for the given document.
        /// </summary>
        public Curve CreateCurve(object document)
        {
            return new Curve();
        }

        public ShapeRange CreateShapeRange()
        {
            return new ShapeRange(new List<Shape>());
        }
    }

    public sealed class Color
    {
        internal Color(string model, string spotName, params int[] components)
        {
            Model = model;
            SpotColorName = spotName;
            Components = components;
        }

        internal string Model { get; }
        internal int[] Components { get; }
        public bool IsSpot { get { return Model == "Spot"; } }
        public string SpotColorName { get; }
    }

    public sealed class Palettes
    {
        private readonly List<Palette> _opened;

        internal Palettes(List<Palette> opened)
        {
            _opened = opened;
        }

        /// <summary>
        /// Reads a palette file: the root's guid is the palette's identifier and the names of its
        /// colours are its inks.
        /// </summary>
        public Palette Open(string fileName)
        {
            XElement root = XDocument.Load(fileName).Root;
            var palette = new Palette(
                (string)root.Attribute("guid"),
                (string)root.Attribute("name"),
                root.Elements("colors").Descendants("color").Select(c => (string)c.Attribute("name")).ToList());
            _opened.RemoveAll(p => p.Identifier == palette.Identifier);
            _opened.Add(palette);
            return palette;
        }
    }

    public sealed class Palette
    {
        internal Palette(string identifier, string name, List<string> inks)
        {
            Identifier = identifier;
            Name = name;
            Inks = inks;
        }

        public string Identifier { get; }
        public string Name { get; }
        internal List<string> Inks { get; }
    }

    public sealed class Document
    {
        public Document(string name, int unit, double width, double height)
        {
            Name = name;
            Unit = unit;
            ActivePage = new Page(width, height);
        }

        public string Name { get; }
        /// <summary>
        /// The document's unit code; 3 is millimetres.
        /// </summary>
        public int Unit { get; }
        public Page ActivePage { get; }

        public ShapeRange ActiveSelectionRange
        {
            get { return new ShapeRange(ActivePage.LayerList.SelectMany(l => l.ShapeList).Where(s => s.Selected).ToList()); }
        }
    }

    public sealed class Page
    {
        internal readonly List<Layer> LayerList = new List<Layer>();

        internal Page(double width, double height)
        {
            SizeWidth = width;
            SizeHeight = height;
            ActiveLayer = CreateLayer("Layer 1");
        }

        /// <summary>
        /// The lower-left corner of the page.
        /// </summary>
        public double PositionX { get; set; }
        public double PositionY { get; set; }
        public double SizeWidth { get; set; }
        public double SizeHeight { get; set; }
        public Items<Layer> Layers { get { return new Items<Layer>(LayerList); } }
        internal Layer ActiveLayer { get; }

        /// <summary>
        /// A new layer goes on top of the others.
        /// </summary>
        public Layer CreateLayer(string name)
        {
            var layer = new Layer(this, name);
            LayerList.Insert(0, layer);
            return layer;
        }
    }

    public sealed class Layer
    {
        internal readonly List<Shape> ShapeList = new List<Shape>();
        private readonly Page _page;

        internal Layer(Page page, string name)
        {
            _page = page;
            Name = name;
            Visible = true;
            Printable = true;
        }

        public string Name { get; set; }
        public bool Visible { get; set; }
        public bool Locked { get; set; }
        public bool Printable { get; set; }
        public object Color { get; set; }
        public Items<Shape> Shapes { get { return new Items<Shape>(ShapeList); } }

        public void MoveBelow(object layer)
        {
            _page.LayerList.Remove(this);
            _page.LayerList.Insert(_page.LayerList.IndexOf((Layer)layer) + 1, this);
        }

        public Shape CreateRectangle(double left, double top, double right, double bottom)
        {
            var curve = new Curve();
            SubPath path = curve.CreateSubPath(left, bottom);
            path.AppendLineSegment(right, bottom);
            path.AppendLineSegment(right, top);
            path.AppendLineSegment(left, top);
            path.Closed = true;
            return Add(new Shape(curve));
        }

        public Shape CreateLineSegment(double startX, double startY, double endX, double endY)
        {
            var curve = new Curve();
            curve.CreateSubPath(startX, startY).AppendLineSegment(endX, endY);
            return Add(new Shape(curve));
        }

        /// <summary>
        /// The text's outline is its box: 0.6 of a 4-unit line height per character, one line per
        /// "\r"-separated line.
        /// </summary>
        public Shape CreateArtisticText(double left, double bottom, string text)
        {
            // Unlike CorelDRAW, which makes a text shape, this returns an ordinary closed
            // rectangle curve holding no text.
            string[] lines = (text ?? string.Empty).Split('\r');
            double width = 2.4 * lines.Max(l => l.Length);
            return CreateRectangle(left, bottom + 4.0 * lines.Length, left + width, bottom);
        }

        public Shape CreateCurve(object curve)
        {
            return Add(new Shape((Curve)curve));
        }

        internal Shape Add(Shape shape)
        {
            shape.Layer = this;
            ShapeList.Add(shape);
            return shape;
        }
    }

    public sealed class Shape
    {
        private readonly Curve _curve;
        internal readonly List<Shape> Children = new List<Shape>();

        internal Shape(Curve curve)
        {
            _curve = curve;
            Fill = new Fill();
            Outline = new Outline();
        }

        public string Name { get; set; }
        public Layer Layer { get; internal set; }
        public Fill Fill { get; }
        public Outline Outline { get; }
        /// <summary>
        /// The children of a group; empty for any other shape.
        /// </summary>
        public Items<Shape> Shapes { get { return new Items<Shape>(Children); } }
        internal bool Selected { get; set; }

        public Curve Curve { get { return _curve; } }

        public double LeftX { get { return Nodes().Min(n => n.PositionX); } }
        public double RightX { get { return Nodes().Max(n => n.PositionX); } }
        public double BottomY { get { return Nodes().Min(n => n.PositionY); } }
        public double TopY { get { return Nodes().Max(n => n.PositionY); } }

        public void Move(double dx, double dy)
        {
            foreach (Node node in Nodes())
            {
                node.PositionX += dx;
                node.PositionY += dy;
            }
        }

        /// <summary>
        /// Turns the shape counter-clockwise about the centre of its box.
        /// </summary>
        public void Rotate(double degrees)
        {
            double cx = (LeftX + RightX) / 2.0;
            double cy = (BottomY + TopY) / 2.0;
            double a = degrees * Math.PI / 180.0;
            foreach (Node node in Nodes())
            {
                double x = node.PositionX - cx;
                double y = node.PositionY - cy;
                node.PositionX = cx + x * Math.Cos(a) - y * Math.Sin(a);
                node.PositionY = cy + x * Math.Sin(a) + y * Math.Cos(a);
            }
        }

        public void MoveToLayer(object layer)
        {
            Delete();
            ((Layer)layer).Add(this);
        }

        public void Delete()
        {
            if (Layer != null) Layer.ShapeList.Remove(this);
        }

        private IEnumerable<Node> Nodes()
        {
            return (_curve == null ? Enumerable.Empty<Node>() : _curve.Paths.SelectMany(p => p.NodeList))
                .Concat(Children.SelectMany(c => c.Nodes()));
        }
    }

    public sealed class Fill
    {
        /// <summary>
        /// Null when the shape has no fill.
        /// </summary>
        public object Color { get; private set; }

        public void ApplyUniformFill(object color)
        {
            Color = color;
        }

        public void ApplyNoFill()
        {
            Color = null;
        }
    }

    public sealed class Outline
    {
        public double Width { get; set; }
        public object Color { get; set; }

        public void SetNoOutline()
        {
            Width = 0;
            Color = null;
        }
    }

    public sealed class Curve
    {
        internal readonly List<SubPath> Paths = new List<SubPath>();

        public Items<SubPath> SubPaths { get { return new Items<SubPath>(Paths); } }

        public SubPath CreateSubPath(double x, double y)
        {
            var path = new SubPath();
            path.AppendLineSegment(x, y);
            Paths.Add(path);
            return path;
        }

        /// <summary>
        /// Straight segments stay; each curved one becomes as many equal steps of its parameter as
        /// keep every chord within resolution of the curve (Wang's bound for a cubic).
        /// </summary>
        public Curve GetPolyline(double resolution)
        {
            var polyline = new Curve();
            foreach (SubPath path in Paths)
            {
                SubPath flat = polyline.CreateSubPath(path.NodeList[0].PositionX, path.NodeList[0].PositionY);
                for (int i = 1; i < path.NodeList.Count; i++)
                {
                    Node from = path.NodeList[i - 1], to = path.NodeList[i];
                    if (to.Controls == null)
                    {
                        flat.AppendLineSegment(to.PositionX, to.PositionY);
                        continue;
                    }
                    double[] x = { from.PositionX, to.Controls[0], to.Controls[2], to.PositionX };
                    double[] y = { from.PositionY, to.Controls[1], to.Controls[3], to.PositionY };
                    double bend = Math.Max(Math.Sqrt(Math.Pow(x[0] - 2 * x[1] + x[2], 2) + Math.Pow(y[0] - 2 * y[1] + y[2], 2)),
                        Math.Sqrt(Math.Pow(x[1] - 2 * x[2] + x[3], 2) + Math.Pow(y[1] - 2 * y[2] + y[3], 2)));
                    int steps = Math.Max(1, (int)Math.Ceiling(Math.Sqrt(0.75 * bend / resolution)));
                    for (int k = 1; k <= steps; k++)
                    {
                        double t = (double)k / steps, u = 1 - t;
                        flat.AppendLineSegment(u * u * u * x[0] + 3 * u * u * t * x[1] + 3 * u * t * t * x[2] + t * t * t * x[3],
                            u * u * u * y[0] + 3 * u * u * t * y[1] + 3 * u * t * t * y[2] + t * t * t * y[3]);
                    }
                }
                flat.Closed = path.Closed;
            }
            return polyline;
        }
    }

    public sealed class SubPath
    {
        internal readonly List<Node> NodeList = new List<Node>();

        public Items<Node> Nodes { get { return new Items<Node>(NodeList); } }
        public bool Closed { get; set; }

        public void AppendLineSegment(double x, double y)
        {
            NodeList.Add(new Node { PositionX = x, PositionY = y });
        }

        /// <summary>
        /// A cubic Bezier segment to (x, y) through the control points (x1, y1) and (x2, y2).
        /// </summary>
        internal void AppendCurveSegment(double x1, double y1, double x2, double y2, double x, double y)
        {
            NodeList.Add(new Node { PositionX = x, PositionY = y, Controls = new[] { x1, y1, x2, y2 } });
        }
    }

    public sealed class Node
    {
        public double PositionX { get; set; }
        public double PositionY { get; set; }
        /// <summary>
        /// The control points of the curved segment that ends here; null after a straight one.
        /// </summary>
        internal double[] Controls { get; set; }
    }

    /// <summary>
    /// A live, 1-based view of one of the model's lists.
    /// </summary>
    public sealed class Items<T> : IEnumerable
    {
        private readonly List<T> _items;

        internal Items(List<T> items)
        {
            _items = items;
        }

        public int Count { get { return _items.Count; } }
        public T this[int index] { get { return _items[index - 1]; } }

        public IEnumerator GetEnumerator()
        {
            return _items.ToList().GetEnumerator();
        }
    }

    public sealed class ShapeRange
    {
        private readonly List<Shape> _shapes;

        internal ShapeRange(List<Shape> shapes)
        {
            _shapes = shapes;
        }

        public int Count { get { return _shapes.Count; } }
        public Shape this[int index] { get { return _shapes[index - 1]; } }

        public void Add(object shape)
        {
            _shapes.Add((Shape)shape);
        }

        /// <summary>
        /// Makes one group shape, on the first shape's layer, holding the shapes of the range.
        /// </summary>
        public Shape Group()
        {
            if (_shapes.Count == 0) throw new InvalidOperationException("Nothing to group.");
            Layer layer = _shapes[0].Layer;
            var group = new Shape(null);
            foreach (Shape shape in _shapes)
            {
                shape.Delete();
                group.Children.Add(shape);
            }
            return layer.Add(group);
        }
    }
}
