/*
 * Samples the current process and the server snapshot at most once a second and feeds four
 * ResourceGraph controls plus a summary label, all laid out on one TabPage. The window's tick
 * calls Update; it turns cumulative counters (processor time, bytes in and out) into per-second
 * rates by keeping the previous reading in fields. The range drop-down writes the same
 * VisibleSeconds into every graph, so all four always show the same span of history.
 */
using System.Diagnostics;

namespace FenraTix.Server;

/// <summary>
/// The Resources tab: server CPU, memory, network throughput and simulation speed against
/// time, with a selectable range of up to an hour. One sample a second is plenty to show
/// trends and costs nothing; the network figure comes from the server's own byte counters,
/// so what it shows is game traffic rather than all the machine's traffic.
/// </summary>
internal sealed class ResourcesPage
{
    /// <summary>
    /// The last entry uses ResourceGraph.Capacity, so "Last hour" shows the whole history the
    /// graphs keep.
    /// </summary>
    private static readonly (string Label, int Seconds)[] Ranges =
    {
        ("Last 5 minutes", 300),
        ("Last 15 minutes", 900),
        ("Last 30 minutes", 1800),
        ("Last hour", ResourceGraph.Capacity),
    };

    private readonly ResourceGraph _cpu;
    private readonly ResourceGraph _memory;
    private readonly ResourceGraph _network;
    private readonly ResourceGraph _speed;
    private readonly Label _summary = new() { AutoSize = true, Margin = new Padding(12, 8, 3, 3) };
    /// <summary>
    /// Can return null; the network and simulation graphs then record zeros.
    /// </summary>
    private readonly Func<ServerSnapshot?> _snapshot;

    private readonly Process _process = Process.GetCurrentProcess();
    private readonly Stopwatch _clock = Stopwatch.StartNew();
    private TimeSpan _lastCpu;
    private double _lastSeconds;
    private double _nextSample;
    /// <summary>
    /// -1 marks "no reading yet", so the first sample records a rate of 0 instead of the whole
    /// counter as one second's traffic.
    /// </summary>
    private long _lastIn = -1, _lastOut = -1;

    /// <summary>What the sampler measured, for the window's title line.</summary>
    public double Cpu { get; private set; }
    public long MemoryBytes { get; private set; }
    public double InPerSecond { get; private set; }
    public double OutPerSecond { get; private set; }

    public ResourcesPage(Func<ServerSnapshot?> snapshot)
    {
        _snapshot = snapshot;
        _cpu = new ResourceGraph("CPU", "server", Color.FromArgb(90, 200, 230), null, default,
            v => $"{v:0}%", fixedMax: 100);
        _memory = new ResourceGraph("Memory", "in use", Color.FromArgb(90, 230, 110),
            "managed heap", Color.FromArgb(240, 160, 48), Megabytes, fixedMax: 0);
        _network = new ResourceGraph("Network", "in", Color.FromArgb(90, 230, 110),
            "out", Color.FromArgb(240, 160, 48), Rate, fixedMax: 0);
        // Both UPS and player count share an axis pinned at 70; ResourceGraph clips larger values
        // to the top edge.
        _speed = new ResourceGraph("Simulation", "UPS", Color.FromArgb(200, 140, 240),
            "players", Color.FromArgb(240, 220, 90), v => $"{v:0.#}", fixedMax: 70);

        Page = new TabPage("Resources") { Padding = new Padding(6) };
        var layout = new TableLayoutPanel { Dock = DockStyle.Fill, ColumnCount = 2, RowCount = 3 };
        layout.ColumnStyles.Add(new ColumnStyle(SizeType.Percent, 50));
        layout.ColumnStyles.Add(new ColumnStyle(SizeType.Percent, 50));
        layout.RowStyles.Add(new RowStyle(SizeType.AutoSize));
        layout.RowStyles.Add(new RowStyle(SizeType.Percent, 50));
        layout.RowStyles.Add(new RowStyle(SizeType.Percent, 50));

        var range = new ComboBox { DropDownStyle = ComboBoxStyle.DropDownList, Width = 140, Margin = new Padding(3, 4, 3, 3) };
        foreach (var (label, _) in Ranges)
        {
            range.Items.Add(label);
        }
        range.SelectedIndexChanged += (_, _) =>
        {
            var seconds = Ranges[range.SelectedIndex].Seconds;
            foreach (var graph in new[] { _cpu, _memory, _network, _speed })
            {
                graph.VisibleSeconds = seconds;
                graph.Invalidate();
            }
        };
        // Set after the handler is attached, so the handler runs once and every graph starts at
        // 300 seconds.
        range.SelectedIndex = 0;

        var heading = new FlowLayoutPanel { AutoSize = true, Dock = DockStyle.Fill, WrapContents = false };
        heading.Controls.Add(new Label { Text = "Show:", AutoSize = true, Margin = new Padding(3, 8, 0, 0) });
        heading.Controls.Add(range);
        heading.Controls.Add(_summary);
        layout.Controls.Add(heading, 0, 0);
        layout.SetColumnSpan(heading, 2);

        layout.Controls.Add(_cpu, 0, 1);
        layout.Controls.Add(_memory, 1, 1);
        layout.Controls.Add(_network, 0, 2);
        layout.Controls.Add(_speed, 1, 2);
        Page.Controls.Add(layout);
    }

    public TabPage Page { get; }

    /// <summary>Called from the window's tick; samples at most once a second.</summary>
    public void Update()
    {
        var now = _clock.Elapsed.TotalSeconds;
        if (now < _nextSample)
        {
            return;
        }
        // Scheduling from now rather than from the last due time means a late tick delays every
        // later sample instead of catching up.
        _nextSample = now + 1;

        _process.Refresh();
        var cpuTime = _process.TotalProcessorTime;
        var secondsSpan = now - _lastSeconds;
        // Processor time is summed over all cores, so it is divided by the core count: 2 s of CPU
        // over 1 s on 4 cores gives 2 / 1 / 4 * 100 = 50%. The very first call reads 0 because
        // there is no earlier reading.
        var cpu = _lastSeconds <= 0 || secondsSpan <= 0
            ? 0
            : (cpuTime - _lastCpu).TotalSeconds / secondsSpan / Environment.ProcessorCount * 100;
        _lastCpu = cpuTime;
        _lastSeconds = now;
        // Clamped to 0–100 to match the CPU graph's pinned axis.
        Cpu = Math.Max(0, Math.Min(100, cpu));
        _cpu.Add(Cpu);

        var memory = _process.WorkingSet64;
        // Passing false reads the managed heap without forcing a collection.
        var managed = GC.GetTotalMemory(false);
        MemoryBytes = memory;
        _memory.Add(memory, managed);

        var snapshot = _snapshot();
        var bytesIn = snapshot?.BytesIn ?? 0;
        var bytesOut = snapshot?.BytesOut ?? 0;
        // A drop in the counter (for example a null snapshot reading 0) records 0 rather than a
        // negative rate; otherwise 1,000,000 to 1,050,000 bytes over 1.0 s gives 50,000 B/s, shown
        // as "48.8 KB/s".
        var inRate = _lastIn < 0 || bytesIn < _lastIn ? 0 : (bytesIn - _lastIn) / secondsSpan;
        var outRate = _lastOut < 0 || bytesOut < _lastOut ? 0 : (bytesOut - _lastOut) / secondsSpan;
        _lastIn = bytesIn;
        _lastOut = bytesOut;
        InPerSecond = inRate;
        OutPerSecond = outRate;
        _network.Add(inRate, outRate);

        // UPS is recorded only while the snapshot reports the server up; otherwise 0.
        _speed.Add(snapshot?.IsUp == true ? snapshot.Ups : 0, snapshot?.Online.Count ?? 0);

        // The sent and received totals are the raw counters, not rates.
        _summary.Text = $"{Environment.ProcessorCount} CPU cores   ·   {_process.Threads.Count} threads   ·   " +
            $"peak memory {Megabytes(_process.PeakWorkingSet64)}   ·   " +
            $"sent {Megabytes(bytesOut)}, received {Megabytes(bytesIn)} since the server started";
    }

    /// <summary>
    /// Switches to GB from 1024³ bytes up; 524,288,000 bytes shows as "500 MB".
    /// </summary>
    private static string Megabytes(double bytes) =>
        bytes >= 1024 * 1024 * 1024 ? $"{bytes / (1024.0 * 1024 * 1024):0.00} GB" : $"{bytes / (1024.0 * 1024):0.#} MB";

    /// <summary>
    /// Picks the largest unit the value reaches: 1,048,576 or more in MB/s, 1,024 or more in KB/s,
    /// else whole B/s.
    /// </summary>
    private static string Rate(double bytesPerSecond) => bytesPerSecond >= 1024 * 1024
        ? $"{bytesPerSecond / (1024.0 * 1024):0.0} MB/s"
        : bytesPerSecond >= 1024
            ? $"{bytesPerSecond / 1024.0:0.0} KB/s"
            : $"{bytesPerSecond:0} B/s";
}
