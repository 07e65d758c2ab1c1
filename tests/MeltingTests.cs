/*
 * Checks the conversion of a melting curve into a derivative peak curve, along with its helpers:
 * normalization, stepped grids, gap filling and cubic interpolation.
 */
using System;
using System.Linq;
using Xunit;

namespace AlroFen.Tests
{
    public class MeltingTests
    {
        [Fact]
        public void MeltingPeaksAtDropMidpoint()
        {
            // Eighty points, 0.25 apart, from 70.125 to 89.875.
            double[] t = PellaRaAlg.Increasing(70.125, 0.25, 80);
            // Falls 2 per degree, then drops by 1000 around 82 °C.
            double[] f = t.Select(x => 5000 - 2 * (x - 70) - 1000 / (1 + Math.Exp(-2 * (x - 82)))).ToArray();

            PellaRaAlg.Melting(t, f, out var outT, out var outF);

            // The output has one point fewer than the input and reuses the input temperatures
            // without the last one.
            Assert.Equal(t[..^1], outT);
            // Far below the drop, the output equals the 2-per-degree fall, so it is minus the
            // slope.
            Assert.Equal(2, outF[0], 3);
            // The maximum sits half a step past its listed temperature: 81.875 + 0.125 = 82, the
            // midpoint of the drop.
            Assert.Equal(82, outT[Array.IndexOf(outF, outF.Max())] + 0.125, 9);
            // A repeated temperature is rejected, and the message includes a fixed word.
            var e = Assert.Throws<ArgumentException>(() => PellaRaAlg.Melting(new[] { 70.0, 70, 71 }, new[] { 1.0, 2, 3 }, out _, out _));
            Assert.Contains("温度", e.Message);
        }

        [Fact]
        public void MeltingNormalizationSpansZeroToOne()
        {
            // Each value maps to (v - min) / (max - min), for example (3 - 1) / (5 - 1) = 0.5.
            Assert.Equal(new[] { 0.5, 0, 1, 0.25 }, PellaRaAlg.MeltingNormalization(new[] { 3.0, 1, 5, 2 }));
            // Equal values leave no range to divide by.
            Assert.Throws<ArgumentException>(() => PellaRaAlg.MeltingNormalization(new[] { 2.0, 2 }));
        }

        [Fact]
        public void IncreasingStepsFromStart()
        {
            Assert.Equal(new[] { 1, 1.5, 2, 2.5 }, PellaRaAlg.Increasing(1, 0.5, 4));
        }

        [Fact]
        public void InterpolationXFillsEachGap()
        {
            // The second argument is the number of parts each gap is split into: 0 to 7 in seven
            // parts, or 2 to 3 in two parts giving 2.5.
            Assert.Equal(new double[] { 0, 1, 2, 3, 4, 5, 6, 7 }, PellaRaAlg.InterpolationX(new double[] { 0, 7 }, 7));
            Assert.Equal(new double[] { 0, 1, 2, 2.5, 3 }, PellaRaAlg.InterpolationX(new double[] { 0, 2, 3 }, 2));
            // Zero parts is rejected.
            Assert.Throws<ArgumentException>(() => PellaRaAlg.InterpolationX(new double[] { 0, 7 }, 0));
        }

        [Fact]
        public void CubicInterpolationFollowsCurve()
        {
            double[] x = PellaRaAlg.Increasing(0, 0.5, 13);
            double[] points = { 0.25, 2.6, 4.1 };
            // Straight-line data is reproduced to rounding error.
            Assert.Equal(points.Select(p => 3 * p + 1), PellaRaAlg.CubicInterpolation(x, x.Select(v => 3 * v + 1).ToArray(), points), (a, b) => Math.Abs(a - b) < 1e-12);
            double[] sine = PellaRaAlg.CubicInterpolation(x, x.Select(Math.Sin).ToArray(), points);
            Assert.Equal(points.Select(Math.Sin), sine, (a, b) => Math.Abs(a - b) < 1e-3);
            // 6.1 lies beyond the last grid point, 6.
            Assert.Throws<ArgumentOutOfRangeException>(() => PellaRaAlg.CubicInterpolation(x, x, new[] { 6.1 }));
            // Only four y values for thirteen x values is rejected.
            Assert.Throws<ArgumentException>(() => PellaRaAlg.CubicInterpolation(x, x[..4], points));
        }
    }
}
