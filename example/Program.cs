using System;
using System.Linq;
using AlroFen;

// A plate made here: four standards of a tenfold dilution series, then three replicates of a
// sample and three of a control, each a sigmoid rise on a sloped baseline with a little noise.
var random = new Random(1);
double[] concentrations = { 1e6, 1e5, 1e4, 1e3 };
double[] midpoints = { 21, 24.3, 27.6, 30.9, 25, 25.1, 24.9, 27, 27.1, 26.9 };
int wells = midpoints.Length, cycles = 40;
var plate = new double[wells * cycles];
for (int c = 0; c < cycles; c++)
    for (int w = 0; w < wells; w++)
        plate[c * wells + w] = 100 + 0.5 * (c + 1) + 1000 / (1 + Math.Exp(-Math.Log(2) * (c + 1 - midpoints[w]))) + random.NextDouble() - 0.5;

var fr = Enumerable.Range(0, wells).Select(_ => new FittingResult()).ToArray();
double threshold = PellaRaAlg.CalcThresholdAlg(ref fr, plate, wells, cycles);
double[] ct = PellaRaAlg.SigmoidBatchCalculateCt(fr, threshold);
Console.WriteLine($"Threshold: {threshold:F2}");
Console.WriteLine($"Ct: {string.Join(" ", ct.Select(v => v.ToString("F2")))}");

StdResult std = PellaRaAlg.CalcStandardAlg(ct[..4], concentrations);
Console.WriteLine($"Standard curve: slope {std.Slope:F3}, intercept {std.Intercept:F3}, R² {std.Coefficient:F4}, error {std.Error:F3}");

var setting = new RqSetting();
double[] sample = PellaRaAlg.CalcSdAlg(setting, ct[4..7]);
double controlMean = PellaRaAlg.CalcSdAlg(setting, ct[7..])[0];
RqResult rq = PellaRaAlg.CalcRqAlg(setting, sample, controlMean);
Console.WriteLine($"Sample: mean Ct {rq.Mean:F2} ± {rq.SD:F2}, ΔΔCt {rq.DeltaDeltaCt:F2}, RQ {rq.RQ:F2} ({rq.RqMin:F2} to {rq.RqMax:F2})");

// A melting curve made here: two melt steps, at 78 °C and 85 °C.
double[] t = PellaRaAlg.Increasing(65, 0.25, 121);
double[] f = t.Select(x => 3000 - 10 * (x - 65) - 800 / (1 + Math.Exp(-1.5 * (x - 78))) - 1200 / (1 + Math.Exp(-1.5 * (x - 85))) + random.NextDouble()).ToArray();
PellaRaAlg.Melting(t, f, out var meltT, out var meltF);
var fitting = new MultiGaussFitting(meltT, meltF, new GaussPeakProperty { MinPeakHeight = 50, MinDistanceBetweenPeak = 2 });
GaussCoeff peaks = fitting.Solve(fitting.LocalMaxValueId());
Console.WriteLine($"Melt peaks (°C): {string.Join(" ", peaks.Mu.Select(v => v.ToString("F2")))}");
