/*
 * Plain data for a printer's availability, name, resolution, and page and printable areas;
 * PrintService fills the boxes in millimeters, with the page box anchored at 0,0.
 */
namespace PrintSharp.Models;

public class PrinterInfo
{
    public bool Available { get; set; }
    public string Printer { get; set; } = "";
    public Resolution Dpi { get; set; } = new();
    public PageBox PageArea { get; set; } = new();
    public PageBox PrintableArea { get; set; } = new();
}

public class Resolution
{
    public int X { get; set; }
    public int Y { get; set; }
}

public class PageBox
{
    public float X { get; set; }
    public float Y { get; set; }
    public float Width { get; set; }
    public float Height { get; set; }
}
