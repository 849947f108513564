/*
 * Describes a list of data-processing steps, each a named function with its own settings, and runs
 * them in order of ascending Priority. AddStage re-sorts after every insert, so Stages, Validate
 * and Execute always see priority order, however the stages were added. Execute passes the data
 * through the stages in turn, feeding each stage's output to the next.
 */
using System;
using System.Collections.Generic;
using System.Linq;

namespace WELVALIX.Core.UI.GraphEngine;

public class PostProcessorStage
{
    public string Name { get; set; } = "";
    public int Priority { get; set; }
    public ProcessorConfig Config { get; set; } = new();
    public Func<double[], ProcessorConfig, double[]> Process { get; set; }
}

public class ProcessorConfig
{
    public double Scale { get; set; } = 1.0;
    public double Offset { get; set; }
    public int Divider { get; set; } = 1;
    public WindowType Window { get; set; } = WindowType.Hann;
    public double FilterCutoff { get; set; }
    public int FilterOrder { get; set; } = 2;
}

public class PostProcessorPipeline
{
    private readonly List<PostProcessorStage> _stages = new();

    public IReadOnlyList<PostProcessorStage> Stages => _stages;

    public void AddStage(PostProcessorStage stage)
    {
        _stages.Add(stage);
        // List.Sort is not stable, so stages that share a Priority have no guaranteed relative
        // order.
        _stages.Sort((a, b) => a.Priority.CompareTo(b.Priority));
    }

    public void Validate()
    {
        bool hasFFT = false;
        bool hasWindowing = false;
        bool hasCalibration = false;
        bool fftBeforeWindowing = false;

        foreach (var stage in _stages)
        {
            if (stage.Name == "Calibration") hasCalibration = true;
            if (stage.Name == "Windowing") hasWindowing = true;
            if (stage.Name == "FFT")
            {
                hasFFT = true;
                if (!hasWindowing) fftBeforeWindowing = true;
                // Because the list is sorted, reaching FFT before any Calibration while one exists
                // means Calibration has a higher Priority than FFT, which is rejected.
                if (!hasCalibration)
                {
                    if (_stages.Any(s => s.Name == "Calibration"))
                        throw new InvalidOperationException("Calibration (priority 100) must come before FFT (priority 500)");
                }
            }
        }

        if (hasFFT && fftBeforeWindowing)
        {
            if (_stages.Any(s => s.Name == "Windowing"))
                throw new InvalidOperationException("Windowing (priority 400) must come before FFT (priority 500)");
        }
    }

    public double[] Execute(double[] input)
    {
        // With no stages, or only stages whose Process is null, the input array itself is
        // returned.
        var data = input;
        foreach (var stage in _stages)
        {
            if (stage.Process != null)
                data = stage.Process(data, stage.Config);
        }
        return data;
    }

    public static double GetWindowCorrectionFactor(WindowType window)
    {
        // Values not listed fall back to 1.0, the same as Rectangular.
        return window switch
        {
            WindowType.Rectangular => 1.0,
            WindowType.Hann => 2.0,
            WindowType.Hamming => 1.85,
            WindowType.Blackman => 2.38,
            WindowType.FlatTop => 4.18,
            _ => 1.0
        };
    }
}
