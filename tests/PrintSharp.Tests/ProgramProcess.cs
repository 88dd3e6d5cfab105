/*
 * Starts the program under test as a child dotnet process on a port the host picks, with its
 * config home, scanner feeder and events file all pointed into a fresh temp folder, and then reads
 * the listening address from its standard output to build an HttpClient. An async reader appends
 * each output line under a lock, and WaitForOutput polls that text through the generic WaitFor
 * loop. Tests drive the process through Client, DropSheet and Exit. Dispose kills the process tree
 * if it is still running and then deletes the folder.
 */
using System.Diagnostics;
using System.Drawing;
using System.Text;
using System.Text.RegularExpressions;
using Xunit;

[assembly: CollectionBehavior(DisableTestParallelization = true)]

namespace PrintSharp.Tests;

/// <summary>
/// The program started as the README starts it, on a free port, with its own settings folder,
/// scanner feeder and Loggly file.
/// </summary>
public sealed class ProgramProcess : IDisposable
{
    private readonly Process _process;
    private readonly StringBuilder _output = new();

    /// <summary>
    /// This initializer runs before the constructor body, so the folder already exists when the
    /// constructor creates Feeder inside it.
    /// </summary>
    public string Folder { get; } = Directory.CreateTempSubdirectory("printsharp-").FullName;
    public string Feeder => Path.Combine(Folder, "feeder");
    public string LogglyFile => Path.Combine(Folder, "loggly-events.jsonl");
    public HttpClient Client { get; }

    public ProgramProcess() : this([])
    {
    }

    internal ProgramProcess(Dictionary<string, string> environment)
    {
        Directory.CreateDirectory(Feeder);
        // Port 0 lets the host choose a free port, and the real address comes from the "Now
        // listening on" line. Standard input is redirected so that Exit can type its command.
        var start = new ProcessStartInfo("dotnet", [Path.Combine(AppContext.BaseDirectory, "PrintSharp.dll"), "--urls", "http://127.0.0.1:0"])
        {
            RedirectStandardInput = true,
            RedirectStandardOutput = true,
            WorkingDirectory = Folder
        };
        start.Environment["XDG_CONFIG_HOME"] = Folder;
        start.Environment["WNSCAN_FEEDER"] = Feeder;
        start.Environment["LOGGLY_EVENTS_FILE"] = LogglyFile;
        // These entries are applied after the three defaults, so a caller can override any of
        // them.
        foreach (var (name, value) in environment)
            start.Environment[name] = value;

        _process = Process.Start(start)!;
        // The event fires on a reader thread while tests read Output, so both sides lock the same
        // builder. At end of stream Data is null, which appends only a line break.
        _process.OutputDataReceived += (_, e) => { lock (_output) _output.AppendLine(e.Data); };
        _process.BeginOutputReadLine();

        // Blocks for up to 30 seconds and throws TimeoutException if the host never reports its
        // address.
        var url = WaitForOutput(@"Now listening on: (\S+)").Groups[1].Value;
        Client = new HttpClient { BaseAddress = new Uri(url), Timeout = TimeSpan.FromMinutes(2) };
    }

    public string Output
    {
        get { lock (_output) return _output.ToString(); }
    }

    public Match WaitForOutput(string pattern) =>
        WaitFor(() => Regex.Match(Output, pattern), match => match.Success, $"output /{pattern}/");

    public static T WaitFor<T>(Func<T> read, Func<T, bool> done, string what)
    {
        // Checks about every 100 ms until 30 seconds have passed and returns the first value that
        // done accepts.
        for (var deadline = DateTime.UtcNow.AddSeconds(30); DateTime.UtcNow < deadline; Thread.Sleep(100))
        {
            var value = read();
            if (done(value))
                return value;
        }
        throw new TimeoutException($"waited in vain for {what}");
    }

    /// <summary>
    /// The "error" of an ApiErrorResponse answer.
    /// </summary>
    public static async Task<string> ErrorOf(HttpResponseMessage response) =>
        (string)Newtonsoft.Json.Linq.JObject.Parse(await response.Content.ReadAsStringAsync())["error"]!;

    public int Exit()
    {
        // The program reads the "Exit" command from standard input. The assert fails if the
        // program is still running after 30 seconds.
        _process.StandardInput.WriteLine("Exit");
        Assert.True(_process.WaitForExit(TimeSpan.FromSeconds(30)), "the program did not end");
        return _process.ExitCode;
    }

    /// <summary>
    /// Drops the image's gray (red) values into the feeder as one P5 PGM sheet, whole at once.
    /// </summary>
    public void DropSheet(string name, Bitmap sheet)
    {
        var pgm = new MemoryStream();
        // The header gives the width, the height and a maximum gray value of 255. One byte per
        // pixel follows, row by row, so a 600×120 sheet carries 72000 pixel bytes.
        pgm.Write(Encoding.ASCII.GetBytes($"P5\n{sheet.Width} {sheet.Height}\n255\n"));
        for (var y = 0; y < sheet.Height; y++)
            for (var x = 0; x < sheet.Width; x++)
                pgm.WriteByte(sheet.GetPixel(x, y).R);
        // The file is written outside the feeder first and then moved in, so it appears there in
        // one step.
        File.WriteAllBytes(Path.Combine(Folder, name), pgm.ToArray());
        File.Move(Path.Combine(Folder, name), Path.Combine(Feeder, name));
    }

    public static Bitmap TextSheet(string text)
    {
        // A white 600×120 canvas with 32-point black text at (10, 30). Empty text leaves a blank
        // sheet.
        var sheet = new Bitmap(600, 120);
        using var graphics = Graphics.FromImage(sheet);
        graphics.Clear(Color.White);
        if (text.Length > 0)
            graphics.DrawString(text, new Font(FontFamily.GenericSansSerif, 32), Brushes.Black, 10, 30);
        return sheet;
    }

    public void Dispose()
    {
        if (!_process.HasExited)
            _process.Kill(true);
        // Waits so the process lets go of files in the folder before the recursive delete.
        _process.WaitForExit();
        Directory.Delete(Folder, true);
    }
}
