/*
 * Tests the amplification-curve routines against synthetic cycle-major plates built by Plate. Each
 * well has a baseline of 100 + 0.5 per cycle, plus a logistic rise of height 1000 and slope 0.7
 * centred on its midpoint, plus noise within ±0.5. CalcThresholdAlg must run first, because it
 * fills the FittingResult array that SigmoidBatchCalculateCt then reads. Fitted Ct values are
 * compared with the closed-form crossing from AnalyticCt, which ignores the baseline.
 */
using System;
using System.Linq;
using Xunit;

namespace AlroFen.Tests
{
    public class AmplificationTests
    {
        private const int Cycles = 40;
        private const double Plateau = 1000, Beta = 0.7;
        // A dilution series, then a flat well (Cm 0 marks it).
        private static readonly double[] Midpoints = { 22, 25, 28, 0 };

        /// <summary>Cycle-major plate: a sloped baseline, a sigmoid rise and a little seeded noise.</summary>
        private static double[] Plate(double[] midpoints)
        {
            // The fixed seed gives every call the same noise, so two plates built from the same
            // midpoints are identical; the final comparison in LinearBatchCtMatchesSigmoid depends
            // on this.
            var random = new Random(7);
            // Values are stored cycle by cycle, so the value for cycle c and well w sits at c *
            // wells + w.
            var plate = new double[Cycles * midpoints.Length];
            for (int c = 0; c < Cycles; c++)
                for (int w = 0; w < midpoints.Length; w++)
                {
                    // Cycles are counted from 1, so x runs 1 to 40; a midpoint of 0 gives no rise
                    // at all, only baseline and noise.
                    double x = c + 1, rise = midpoints[w] > 0 ? Plateau / (1 + Math.Exp(-Beta * (x - midpoints[w]))) : 0;
                    plate[c * midpoints.Length + w] = 100 + 0.5 * x + rise + random.NextDouble() - 0.5;
                }
            return plate;
        }

        /// <summary>
        /// Each well gets its own FittingResult instance for the routines to fill.
        /// </summary>
        private static FittingResult[] NewResults(int count) => Enumerable.Range(0, count).Select(_ => new FittingResult()).ToArray();

        /// <summary>
        /// Solving Plateau / (1 + exp(-Beta (x - m))) = threshold for x. For example, m = 22 and
        /// threshold 100 give 22 - ln 9 / 0.7 ≈ 22 - 3.14 = 18.86.
        /// </summary>
        private static double AnalyticCt(double midpoint, double threshold) => midpoint - Math.Log(Plateau / threshold - 1) / Beta;

        [Fact]
        public void SigmoidFAtMidpointIsHalfThePlateau()
        {
            var param = new SigmoidCoeffParam { N = 1000, Cm = 20, beta = 0.7 };
            // At x = Cm the exponent is zero, so the logistic gives N / 2 = 500.
            Assert.Equal(500, PellaRaAlg.SigmoidF(param, new[] { 20.0 })[0], 9);
        }

        [Fact]
        public void SampleDataFittingRecoversPlateau()
        {
            var plate = Plate(new[] { 22.0 });
            // The fit must land within 1 % of the plateau, and a curve cut to nine points must be
            // rejected.
            Assert.Equal(Plateau, PellaRaAlg.SampleDataFittingAlg(plate), Plateau * 0.01);
            Assert.Throws<ArgumentException>(() => PellaRaAlg.SampleDataFittingAlg(plate[..9]));
        }

        [Fact]
        public void RunSmoothSpreadsSpike()
        {
            // This is a three-point running mean with two-point means at the ends, for example (3
            // + 0) / 2 = 1.5 and (0 + 0 + 6) / 3 = 2.
            Assert.Equal(new[] { 1.5, 1, 2, 2, 3 }, PellaRaAlg.RunSmoothAlg(new[] { 3.0, 0, 0, 6, 0 }));
        }

        [Fact]
        public void SuperSmoothnessTenIsSmootherThanZero()
        {
            // Adding ±15 on alternate cycles turns the curve into a zigzag that smoothing has to
            // flatten.
            var curve = Plate(new[] { 20.0 }).Select((v, i) => v + (i % 2 == 0 ? 15 : -15)).ToArray();
            // Roughness is the sum of squared second differences, which is zero for a straight
            // line.
            static double Roughness(double[] v) => Enumerable.Range(1, v.Length - 2).Sum(i => Math.Pow(v[i - 1] - 2 * v[i] + v[i + 1], 2));

            Assert.True(Roughness(PellaRaAlg.SuperSmoothAlg(curve, 10)) < Roughness(PellaRaAlg.SuperSmoothAlg(curve, 0)));
            // Smoothness levels run from 0 to 10, so 11 is out of range.
            Assert.Throws<ArgumentOutOfRangeException>(() => PellaRaAlg.SuperSmoothAlg(curve, 11));
        }

        [Fact]
        public void CalcThresholdFitsEachWell()
        {
            var fr = NewResults(Midpoints.Length);
            double threshold = PellaRaAlg.CalcThresholdAlg(ref fr, Plate(Midpoints), Midpoints.Length, Cycles);

            // Low noise: the floor of 5 % of the smallest plateau sets the threshold.
            Assert.Equal(0.05 * fr.Take(3).Min(r => r.SigmoidCoeff.N), threshold, 9);
            for (int w = 0; w < 3; w++)
            {
                // Fitted wells report Method 1, and the flat well reports 0.
                Assert.Equal(1, fr[w].Method);
                Assert.Equal(Midpoints[w], fr[w].SigmoidCoeff.Cm, 0.1);
                // Cy0 lies 2 / Beta ≈ 2.86 cycles before the midpoint, for example about 19.14 for
                // Cm 22.
                Assert.Equal(Midpoints[w] - 2 / Beta, fr[w].Cy0, 0.3);
            }
            Assert.Equal(0, fr[3].Method);

            var flat = NewResults(2);
            // With no well rising, no threshold can be set and the result is -1.
            Assert.Equal(-1, PellaRaAlg.CalcThresholdAlg(ref flat, Plate(new double[] { 0, 0 }), 2, Cycles));
            // Two results against a four-well plate is a count mismatch.
            Assert.Throws<ArgumentException>(() => PellaRaAlg.CalcThresholdAlg(ref flat, Plate(Midpoints), Midpoints.Length, Cycles));
            // A plate holding only Cycles values cannot hold two wells of Cycles each.
            Assert.Throws<ArgumentException>(() => PellaRaAlg.CalcThresholdAlg(ref flat, Plate(new double[] { 0, 0 })[..Cycles], 2, Cycles));
        }

        [Fact]
        public void SigmoidBatchCtFollowsDilution()
        {
            var fr = NewResults(Midpoints.Length);
            double threshold = PellaRaAlg.CalcThresholdAlg(ref fr, Plate(Midpoints), Midpoints.Length, Cycles);

            double[] ct = PellaRaAlg.SigmoidBatchCalculateCt(fr, threshold);
            // Each dilution well's Ct must fall within 0.2 cycles of the analytic crossing.
            for (int w = 0; w < 3; w++) Assert.Equal(AnalyticCt(Midpoints[w], threshold), ct[w], 0.2);
            Assert.Equal(-1, ct[3]);
            // A threshold of -1 gives the same Ct values as the threshold CalcThresholdAlg
            // returned, and 0 is rejected.
            Assert.Equal(ct, PellaRaAlg.SigmoidBatchCalculateCt(fr, -1));
            Assert.Throws<ArgumentException>(() => PellaRaAlg.SigmoidBatchCalculateCt(fr, 0));
        }

        [Fact]
        public void LinearBatchCtMatchesSigmoid()
        {
            var fr = NewResults(Midpoints.Length);
            // A window set in advance on well 0; the assertions below show it is kept as given.
            fr[0].Startpoint = 2;
            fr[0].Endpoint = 8;
            const double threshold = 100;

            double[] ct = PellaRaAlg.LinearBatchCalculateCt(ref fr, threshold, Plate(Midpoints), Midpoints.Length, Cycles, out var corrected);

            for (int w = 0; w < 3; w++) Assert.Equal(AnalyticCt(Midpoints[w], threshold), ct[w], 0.3);
            Assert.Equal(-1, ct[3]);
            // The preset window stays at 2 to 8, and the well is marked Method 2.
            Assert.Equal(new short[] { 2, 8, 2 }, new[] { fr[0].Startpoint, fr[0].Endpoint, fr[0].Method });
            // Wells without a preset window get a start point chosen by the routine, here cycle 3.
            Assert.Equal(3, fr[1].Startpoint);
            // For the flat well, FitParam[4] comes out near the plate's baseline slope of 0.5 per
            // cycle.
            Assert.Equal(0.5, fr[3].FitParam[4], 0.1);
            // With the baseline taken out, the flat well's early cycles leave only noise within
            // ±1.
            for (int c = 0; c < 10; c++) Assert.InRange(corrected[c, 3], -1, 1);

            // The first 30 cycles of the whole plate: the later cycles are left out.
            var first = NewResults(Midpoints.Length);
            var whole = NewResults(Midpoints.Length);
            // In cycle-major layout the first 30 * wells values are exactly cycles 1 to 30, so
            // with cycles = 30 both calls see the same data.
            Assert.Equal(PellaRaAlg.LinearBatchCalculateCt(ref first, threshold, Plate(Midpoints)[..(30 * Midpoints.Length)], Midpoints.Length, 30, out _),
                PellaRaAlg.LinearBatchCalculateCt(ref whole, threshold, Plate(Midpoints), Midpoints.Length, 30, out _));
        }
    }
}
