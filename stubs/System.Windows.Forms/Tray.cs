// Stand-in for the Windows desktop runtime's System.Windows.Forms (not on Linux for net10.0): the tray
// icon is shown on the console with its menu, and a menu item is clicked by typing its text on the
// program's standard input. Application.Run returns on Application.Exit().
using System.Drawing;

namespace System.Windows.Forms;

public class ApplicationContext
{
}

public static class Application
{
    private static readonly ManualResetEventSlim Exited = new();

    /// <summary>
    /// The context is ignored in this stub, unlike WinForms, where calling the context's ExitThread
    /// also ends Run.
    /// </summary>
    public static void Run(ApplicationContext context)
    {
        foreach (var icon in NotifyIcon.Shown())
        {
            var items = icon.ContextMenuStrip?.Items.Select(item => item.Text) ?? [];
            Console.WriteLine($"Tray icon \"{icon.Text}\", menu: {string.Join(", ", items)} (type an item to click it)");
        }

        new Thread(ClickTypedMenuItems) { IsBackground = true }.Start();
        Exited.Wait();
    }

    public static void Exit() => Exited.Set();

    private static void ClickTypedMenuItems()
    {
        while (Console.In.ReadLine() is { } line)
        {
            NotifyIcon.Shown()
                .SelectMany(icon => icon.ContextMenuStrip?.Items ?? [])
                .FirstOrDefault(item => item.Text == line.Trim())
                ?.PerformClick();
        }
    }
}

public class NotifyIcon : IDisposable
{
    private static readonly List<NotifyIcon> ShownIcons = [];
    private bool _visible;

    public Icon? Icon { get; set; }
    public string Text { get; set; } = "";
    public ContextMenuStrip? ContextMenuStrip { get; set; }

    public bool Visible
    {
        get => _visible;
        set
        {
            _visible = value;
            lock (ShownIcons)
            {
                ShownIcons.Remove(this);
                if (value)
                    ShownIcons.Add(this);
            }
        }
    }

    internal static NotifyIcon[] Shown()
    {
        lock (ShownIcons)
            return [.. ShownIcons];
    }

    public void Dispose() => Visible = false;
}

public class ContextMenuStrip
{
    public ToolStripItemCollection Items { get; } = [];
}

public class ToolStripItemCollection : List<ToolStripItem>
{
    /// <summary>
    /// The image is ignored in this stub, whereas WinForms shows it beside the item's text.
    /// </summary>
    public ToolStripItem Add(string text, Image? image, EventHandler onClick)
    {
        var item = new ToolStripItem(text, onClick);
        Add(item);
        return item;
    }
}

public class ToolStripItem(string text, EventHandler onClick)
{
    public string Text { get; } = text;

    public void PerformClick() => onClick(this, EventArgs.Empty);
}
