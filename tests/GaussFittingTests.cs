/*
 * Exercises MultiGaussFitting on a two-Gaussian melt-peak curve sampled every 0.2 °C from 70 to 90
 * °C. The tests cover raw peak picking, filtering by height, distance and width, least-squares
 * refinement from a rough start, and a simulated melt curve checked against its peak curve.
 */
using System;
using System.Linq;
using Xunit;

namespace AlroFen.Tests
{
    public class GaussFittingTests
    {
        private static readonly double[] T = PellaRaAlg.Increasing(70, 0.2, 101);
        // A melt peak curve with peaks at 78 °C (height 1000, sigma 1) and 84 °C (600, 1.2).
        private static readonly double[] F = T.Select(Curve).ToArray();

        private static double Curve(double t) => 1000 * Math.Exp(-Math.Pow(t - 78, 2) / 2) + 600 * Math.Exp(-Math.Pow((t - 84) / 1.2, 2) / 2);

        private static bool Near(double a, double b, double tolerance) => Math.Abs(a - b) <= tolerance;

        [Fact]
        public void LocalMaxValueIdOriginFindsBothPeaks()
        {
            // Both peak centres lie exactly on the 0.2 grid, so Mu matches to 1e-9; A may be off
            // by up to 1 because of the other peak's tail.
            GaussCoeff peaks = MultiGaussFitting.LocalMaxValueIdOrigin(T, F);
            Assert.Equal(new[] { 78.0, 84 }, peaks.Mu, (a, b) => Near(a, b, 1e-9));
            Assert.Equal(new[] { 1000.0, 600 }, peaks.A, (a, b) => Near(a, b, 1));
            Assert.Equal(new[] { 1.0, 1.2 }, peaks.Sigma, (a, b) => Near(a, b, 0.01));
        }

        [Fact]
        public void LocalMaxValueIdKeepsPeaksAboveMinHeight()
        {
            // A minimum height of 800 drops the 600-high peak.
            var fitting = new MultiGaussFitting(T, F, new GaussPeakProperty { MinPeakHeight = 800 });
            Assert.Equal(new[] { 78.0 }, fitting.LocalMaxValueId().Mu);
            // Temperature and fluorescence arrays of different lengths are rejected.
            Assert.Throws<ArgumentException>(() => new MultiGaussFitting(T, F[1..], new GaussPeakProperty()));
        }

        [Fact]
        public void SolveRecoversPeaksFromRoughStart()
        {
            var fitting = new MultiGaussFitting(T, F, new GaussPeakProperty());
            var coeff = new GaussCoeff();
            // The argument order is heights, centres, widths; each starts 1 °C from its true
            // centre and with the wrong height and width.
            coeff.SetData(new[] { 800.0, 500 }, new[] { 77.0, 85 }, new[] { 1.5, 1.5 });

            // Solve refines the coefficients in place, since the assertions read the same object
            // afterwards.
            fitting.Solve(coeff);

            Assert.Equal(new[] { 1000.0, 600 }, coeff.A, (a, b) => Near(a, b, 1e-3));
            Assert.Equal(new[] { 78.0, 84 }, coeff.Mu, (a, b) => Near(a, b, 1e-6));
            Assert.Equal(new[] { 1.0, 1.2 }, coeff.Sigma, (a, b) => Near(a, b, 1e-6));
            // The fitted sum of Gaussians evaluated at T must reproduce the sampled curve.
            Assert.Equal(F, fitting.MultiGauss(coeff), (a, b) => Near(a, b, 1e-3));

            // One height against two centres and two widths is rejected.
            coeff.SetData(new[] { 800.0 }, new[] { 77.0, 85 }, new[] { 1.5, 1.5 });
            Assert.Throws<ArgumentException>(() => fitting.Solve(coeff));
        }

        [Fact]
        public void CoeffFilterAppliesDistanceAndWidth()
        {
            GaussCoeff peaks = MultiGaussFitting.LocalMaxValueIdOrigin(T, F);
            // The peaks are 6 °C apart, so requiring 7 leaves only the 78 °C peak.
            Assert.Equal(new[] { 78.0 }, MultiGaussFitting.CoeffFilter(peaks, new GaussPeakProperty { MinDistanceBetweenPeak = 7 }).Mu);
            // FWHM: 2.35 for the first peak, 2.83 for the second.
            Assert.Equal(new[] { 84.0 }, MultiGaussFitting.CoeffFilter(peaks, new GaussPeakProperty { MinPeakWidth = 2.6 }).Mu);
            Assert.Equal(new[] { 78.0 }, MultiGaussFitting.CoeffFilter(peaks, new GaussPeakProperty { MaxPeakWidth = 2.5 }).Mu);
        }

        [Fact]
        public void MeltingStimPeakIsNegativeDerivativeOfStimulate()
        {
            // A finer 0.01 grid keeps the central difference below accurate.
            double[] t = PellaRaAlg.Increasing(70, 0.01, 2001);
            var fitting = new MultiGaussFitting(t, t.Select(Curve).ToArray(), new GaussPeakProperty());
            GaussCoeff peaks = MultiGaussFitting.LocalMaxValueIdOrigin(T, F);
            // A negative beta makes the background a falling sigmoid.
            var background = new SigmoidCoeffParam { N = 2000, Cm = 80, beta = -0.4 };

            double[] melt = fitting.MeltingStimulate(peaks, ref background);
            double[] peak = fitting.MeltingStimPeak(peaks, background);

            // A central difference spans two steps, 0.02 °C, and the peak curve must match minus
            // that slope to within 0.1.
            for (int i = 1; i < t.Length - 1; i++) Assert.Equal(-(melt[i + 1] - melt[i - 1]) / 0.02, peak[i], 0.1);
        }
    }
}
