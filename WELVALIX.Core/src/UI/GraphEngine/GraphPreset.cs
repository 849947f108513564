/*
 * Holds one chart preset: its axes, display flags and the chain of post-processing steps applied
 * to its data. Clone builds a separate copy, so a shared preset can be adapted without being
 * altered, and CloneWith applies a caller's edits to that copy only. Copying the pipeline re-adds
 * each stage, which puts the stages back in priority order. Each stage gets its own
 * ProcessorConfig, while the Process delegate is shared by the original and the copy.
 */
using System;

namespace WELVALIX.Core.UI.GraphEngine;

public class GraphPreset
{
    public int Code { get; set; }
    public string Name { get; set; } = "";
    public string Description { get; set; } = "";
    public string Instrument { get; set; } = "";
    public bool Deprecated { get; set; }
    public AxisConfig XAxis { get; set; } = new();
    public AxisConfig YAxis { get; set; } = new();
    public AxisConfig? YAxis2 { get; set; }
    public DisplayMode Mode { get; set; }
    public bool MultiTrace { get; set; } = true;
    public MarkerType Marker { get; set; }
    public bool ForceSquareAspect { get; set; }
    public PostProcessorPipeline Pipeline { get; set; } = new();
    public ExtraControlsBase? ExtraControls { get; set; }

    public GraphPreset Clone()
    {
        return new GraphPreset
        {
            Code = Code,
            Name = Name,
            Description = Description,
            Instrument = Instrument,
            Deprecated = Deprecated,
            XAxis = XAxis.Clone(),
            YAxis = YAxis.Clone(),
            YAxis2 = YAxis2?.Clone(),
            Mode = Mode,
            MultiTrace = MultiTrace,
            Marker = Marker,
            ForceSquareAspect = ForceSquareAspect,
            Pipeline = ClonePipeline(Pipeline),
            ExtraControls = ExtraControls?.Clone()
        };
    }

    public GraphPreset CloneWith(Action<GraphPreset> overrides)
    {
        var clone = Clone();
        // The overrides run after copying, so setting Name here leaves this preset's Name
        // untouched.
        overrides(clone);
        return clone;
    }

    private static PostProcessorPipeline ClonePipeline(PostProcessorPipeline source)
    {
        var pipeline = new PostProcessorPipeline();
        foreach (var stage in source.Stages)
        {
            // Every ProcessorConfig field is copied by hand. A property added to ProcessorConfig
            // must also be listed here, or the copy will hold its default.
            pipeline.AddStage(new PostProcessorStage
            {
                Name = stage.Name,
                Priority = stage.Priority,
                Process = stage.Process,
                Config = new ProcessorConfig
                {
                    Scale = stage.Config.Scale,
                    Offset = stage.Config.Offset,
                    Divider = stage.Config.Divider,
                    Window = stage.Config.Window,
                    FilterCutoff = stage.Config.FilterCutoff,
                    FilterOrder = stage.Config.FilterOrder
                }
            });
        }
        return pipeline;
    }
}
