using System.Text.Json;

namespace RalteLio.Persistence;

/// <summary>Window layout saved on close (state document "layout") and applied at start.</summary>
internal sealed record WorkspaceLayout : IStateDocument
{
    public bool SplitLog { get; init; }
    public double LocalFraction { get; init; } = 0.5;
    public double QueueFraction { get; init; } = 0.5;
    public double QueueHeight { get; init; } = 260;
    public double TreeWidth { get; init; } = 220;
    public double[] LocalColumns { get; init; } = [];
    public double[] RemoteColumns { get; init; } = [];
    public double[] QueueColumns { get; init; } = [];

    /// <summary>Rejects a layout outside the ranges CaptureLayout writes; JsonException keeps the file and falls back to the default layout.</summary>
    public void Validate()
    {
        static bool Within(double value, double min, double max) => double.IsFinite(value) && value >= min && value <= max;
        if (!Within(LocalFraction, 0.1, 0.9) || !Within(QueueFraction, 0.1, 0.9) || !Within(QueueHeight, 160, 2000) || !Within(TreeWidth, 100, 2000)
            || LocalColumns is null || RemoteColumns is null || QueueColumns is null
            || LocalColumns.Concat(RemoteColumns).Concat(QueueColumns).Any(width => !Within(width, 20, 4000)))
            throw new JsonException("Invalid workspace layout.");
    }
}
