/*
 * Loads an embedded SVG resource named by Source and turns each direct child element of its root
 * into a geometry with fill and stroke brushes, shown as Paths stacked in a Panel. Parsed results
 * are cached per resource name in a static dictionary shared by all instances. Stretch applies to
 * existing Paths and to those built later.
 */
using Avalonia;
using Avalonia.Controls;
using Avalonia.Controls.Shapes;
using Avalonia.Data.Converters;
using Avalonia.Media;
using System;
using System.Collections.Generic;
using System.Linq;

namespace TelbeZo.UI.Controls;

public class SvgImage : Decorator
{

    private Stretch _Stretch;
    public Stretch Stretch
    {
        get
        {
            return _Stretch;
        }
        set
        {
            _Stretch = value;
            if (Child is Panel panel)
                foreach (Path path in panel.Children.OfType<Path>())
                    path.Stretch = value;
        }
    }
    public string Source
    {
        set
        {
            if (!CachedSources.TryGetValue(value, out var shapes))
            {
                // A null resolver keeps the loader from fetching external DTDs or entities.
                var xml = new System.Xml.XmlDocument { XmlResolver = null };
                using var stream = Resource.LoadStream(value);
                xml.Load(stream);
                CachedSources[value] = shapes = xml["svg"].ChildNodes.OfType<System.Xml.XmlElement>().Select(x => (Geometry.Parse(x.GetAttribute("d")), GetBrush(x.GetAttribute("fill")), GetBrush(x.GetAttribute("stroke")))).ToArray();
            }
            Panel panel = new();
            panel.Children.AddRange(shapes.Select(x => new Path() { Stretch = Stretch, Data = x.Item1, Fill = x.Item2, Stroke = x.Item3, StrokeThickness = 1 }));
            Child = panel;
        }
    }
    /// <summary>
    /// Throws until a Source has been set, because only then is Child a Panel.
    /// </summary>
    public IEnumerable<Path> Children => (Child as Panel)?.Children.OfType<Path>() ?? throw new NullReferenceException();
    private static readonly Dictionary<string, (Geometry, SolidColorBrush, SolidColorBrush)[]> CachedSources = new();
    /// <summary>
    /// A missing or empty attribute yields Transparent, since GetAttribute returns an empty string
    /// for it.
    /// </summary>
    internal static SolidColorBrush GetBrush(string color) => string.IsNullOrEmpty(color) ? Colors.Transparent : new SolidColorBrush(Color.Parse(color), 1); 
}
