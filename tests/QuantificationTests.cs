/*
 * Checks the quantification chain: the standard curve of Ct against log10 concentration, replicate
 * statistics, and relative quantity (RQ) with error bars from ΔΔCt.
 */
using System;
using System.Linq;
using Xunit;

namespace AlroFen.Tests
{
    public class QuantificationTests
    {
        private static readonly double[] Concentrations = { 1e2, 1e3, 1e4, 1e5, 1e6 };

        [Fact]
        public void StandardCurveFitsLogConcentration()
        {
            // Exact Ct values on the line slope -3.32 and intercept 40, so the fit must give R² =
            // 1 and zero error.
            double[] exact = Concentrations.Select(c => -3.32 * Math.Log10(c) + 40).ToArray();
            StdResult line = PellaRaAlg.CalcStandardAlg(exact, Concentrations);
            Assert.Equal(-3.32, line.Slope, 9);
            Assert.Equal(40, line.Intercept, 9);
            Assert.Equal(1, line.Coefficient, 9);
            Assert.Equal(0, line.Error, 9);

            // Alternate points are moved by ±0.2, which lowers R² below 1 and makes the error
            // positive.
            double[] scattered = exact.Select((v, i) => v + (i % 2 == 0 ? 0.2 : -0.2)).ToArray();
            StdResult fit = PellaRaAlg.CalcStandardAlg(scattered, Concentrations);
            Assert.InRange(fit.Coefficient, 0.9, 0.9999);
            Assert.True(fit.Error > 0);
        }

        [Fact]
        public void StandardCurveErrorCarriesLibraryText()
        {
            // Two Ct values against five concentrations fail, and the exception text equals the
            // library's last error text.
            var e = Assert.Throws<ArgumentException>(() => PellaRaAlg.CalcStandardAlg(new[] { 20.0, 23 }, Concentrations));
            Assert.Equal(PellaRaAlg.LastError(), e.Message);
            Assert.Contains("长度", e.Message);
            // A zero concentration, which has no logarithm, is rejected.
            Assert.Throws<ArgumentException>(() => PellaRaAlg.CalcStandardAlg(new[] { 20.0, 23 }, new[] { 10.0, 0 }));
        }

        [Fact]
        public void SdGivesReplicateStatistics()
        {
            double[] sd = PellaRaAlg.CalcSdAlg(new RqSetting(), new[] { 20.0, 21, 22 });
            // For 20, 21 and 22 the result is mean 21, sample SD 1, standard error 1/√3 and count
            // 3.
            Assert.Equal(new[] { 21, 1, 1 / Math.Sqrt(3), 3 }, sd, (a, b) => Math.Abs(a - b) < 1e-12);
            // A single replicate gives SD and standard error 0 and count 1.
            Assert.Equal(new[] { 20.0, 0, 0, 1 }, PellaRaAlg.CalcSdAlg(new RqSetting(), new[] { 20.0 }));
        }

        [Fact]
        public void RqFromReplicatesAndControl()
        {
            var setting = new RqSetting();
            double[] sd = PellaRaAlg.CalcSdAlg(setting, new[] { 20.0, 21, 22 });

            // ΔΔCt = 21 - 22 = -1, so RQ = 2^1 = 2, and the default bars 2^(1 ± SD) give 1 and 4.
            RqResult rq = PellaRaAlg.CalcRqAlg(setting, sd, 22);
            Assert.Equal(-1, rq.DeltaDeltaCt, 12);
            Assert.Equal(2, rq.RQ, 12);
            Assert.Equal(1, rq.RqMin, 12);
            Assert.Equal(4, rq.RqMax, 12);

            setting.ErrBarKind = 0;
            setting.ConfidenceLevel = 95;
            rq = PellaRaAlg.CalcRqAlg(setting, sd, 22);
            // The Student t value for two degrees of freedom at 95 %, multiplied by the standard
            // error, gives the half-width of the interval.
            double k = 4.30265 / Math.Sqrt(3);
            Assert.Equal(Math.Pow(2, 1 - k), rq.RqMin, 3);
            Assert.Equal(Math.Pow(2, 1 + k), rq.RqMax, 3);

            setting.ConfidenceLevel = 100;
            // A 100 % confidence level is out of range, and Alg 2 is rejected.
            Assert.Throws<ArgumentOutOfRangeException>(() => PellaRaAlg.CalcRqAlg(setting, sd, 22));
            Assert.Throws<ArgumentException>(() => PellaRaAlg.CalcRqAlg(new RqSetting { Alg = 2 }, sd, 22));
        }
    }
}
