/*
 * Checks the library's version text, and checks that TestFittingResult, passed a fully set
 * FittingResult by ref, writes back a changed value for every field.
 */
using Xunit;

namespace AlroFen.Tests
{
    public class BaseTests
    {
        [Fact]
        public void VersionIsTheReplacementText()
        {
            Assert.StartsWith("PellaRaAlg stand-in", PellaRaAlg.Version());
        }

        [Fact]
        public void TestFittingResultRoundTripsEveryField()
        {
            var fr = new FittingResult { ExponentialEnd = 1, Efficiency = 2, Cy0 = 3, LinregBl = 4, Startpoint = 5, Endpoint = 6, Method = 7, BaseStd = 8 };
            for (int i = 0; i < 8; i++) fr.FitParam[i] = 10 + i;
            fr.SigmoidCoeff = new SigmoidCoeffParam { N = 20, Cm = 21, beta = 22 };
            fr.ReturnError[0] = true;

            // The call returns Success. Each double and short field comes back one higher,
            // including every FitParam entry and the sigmoid coefficients, and each ReturnError
            // flag is inverted.
            Assert.Equal(ErrorCode.Success, PellaRaAlg.TestFittingResult(ref fr));

            Assert.Equal(new[] { 2.0, 3, 4, 5 }, new[] { fr.ExponentialEnd, fr.Efficiency, fr.Cy0, fr.LinregBl });
            Assert.Equal(new[] { 11.0, 12, 13, 14, 15, 16, 17, 18 }, fr.FitParam);
            Assert.Equal(new short[] { 6, 7, 8 }, new[] { fr.Startpoint, fr.Endpoint, fr.Method });
            Assert.Equal(new[] { 21.0, 22, 23, 9 }, new[] { fr.SigmoidCoeff.N, fr.SigmoidCoeff.Cm, fr.SigmoidCoeff.beta, fr.BaseStd });
            Assert.Equal(new[] { false, true, true, true, true, true, true, true }, fr.ReturnError);
        }
    }
}
