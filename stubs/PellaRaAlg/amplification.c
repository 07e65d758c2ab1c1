/* Stand-in for the vendor's native PellaRaAlg library: amplification curves (the sigmoid, the well
 * model, smoothing, the automatic threshold and Ct values). Cycles are numbered from 1; plate
 * intensities are cycle-major, well w at cycle c being intensities[c * wellCount + w]. */
#include <math.h>
#include <string.h>
#include <gsl/gsl_fit.h>
#include "pellara.h"

typedef struct { const double *y; size_t n; } Curve;

static double sigmoid(const SigmoidCoeffParam *s, double x)
{
    return s->N / (1 + exp(-s->beta * (x - s->Cm)));
}

static int sigmoid_f(const gsl_vector *p, void *data, gsl_vector *f)
{
    const Curve *c = data;
    SigmoidCoeffParam s = { gsl_vector_get(p, 0), gsl_vector_get(p, 1), gsl_vector_get(p, 2) };
    for (size_t i = 0; i < c->n; i++) gsl_vector_set(f, i, sigmoid(&s, i + 1.0) - c->y[i]);
    return GSL_SUCCESS;
}

static int sigmoid_df(const gsl_vector *p, void *data, gsl_matrix *J)
{
    const Curve *c = data;
    double N = gsl_vector_get(p, 0), Cm = gsl_vector_get(p, 1), beta = gsl_vector_get(p, 2);
    for (size_t i = 0; i < c->n; i++) {
        double x = i + 1.0, s = 1 / (1 + exp(-beta * (x - Cm))), g = N * s * (1 - s);
        gsl_matrix_set(J, i, 0, s);
        gsl_matrix_set(J, i, 1, -beta * g);
        gsl_matrix_set(J, i, 2, (x - Cm) * g);
    }
    return GSL_SUCCESS;
}

/* Fits the baseline line over the FittingResult's window (else cycles 3..max(5, min(15, n / 3))),
 * writes it into fr and subtracts it from the n values of y. */
static int baseline(double *y, size_t n, FittingResult *fr)
{
    if (n < 10) return pr_fail(InvalidArgument, "参数错误, 循环数应该不少于10。");
    if (!(1 <= fr->Startpoint && fr->Startpoint < fr->Endpoint && (size_t)fr->Endpoint <= n)) {
        fr->Startpoint = 3;
        fr->Endpoint = (short)fmax(5, fmin(15, n / 3));
    }
    size_t first = fr->Startpoint - 1, m = fr->Endpoint - first;
    double x[m], c0, c1, cov00, cov01, cov11, sumsq;
    for (size_t i = 0; i < m; i++) x[i] = first + i + 1.0;
    gsl_fit_linear(x, 1, y + first, 1, m, &c0, &c1, &cov00, &cov01, &cov11, &sumsq);
    fr->LinregBl = fr->FitParam[3] = c0;
    fr->FitParam[4] = c1;
    fr->BaseStd = sqrt(sumsq / (m - 1));
    for (size_t i = 0; i < n; i++) y[i] -= c0 + c1 * (i + 1.0);
    return Success;
}

/* The well model on the n values y[0], y[stride], ...: baseline, then the sigmoid fit. A fit that
 * fails is no error here; it leaves Method 0 and ReturnError[0] set. */
static int well_model(const double *y, size_t stride, size_t n, FittingResult *fr)
{
    double c[n + 1];
    for (size_t i = 0; i < n; i++) c[i] = y[i * stride];
    int code = baseline(c, n, fr);
    if (code) return code;
    double p[3] = { c[0], 1, 0.5 };
    for (size_t i = 0; i < n; i++) p[0] = fmax(p[0], c[i]);
    for (size_t i = 0; i < n; i++)
        if (c[i] >= p[0] / 2) { p[1] = i + 1.0; break; }
    Curve curve = { c, n };
    gsl_multifit_nlinear_fdf fdf = { .f = sigmoid_f, .df = sigmoid_df, .n = n, .p = 3, .params = &curve };
    bool fitted = pr_nlinear(&fdf, p) == 0;
    bool amplifies = fitted && p[0] > 10 * fr->BaseStd && p[2] > 0 && p[1] >= 1 && p[1] <= n;
    fr->SigmoidCoeff = (SigmoidCoeffParam){ p[0], p[1], p[2] };
    memcpy(fr->FitParam, p, sizeof p);
    fr->Cy0 = p[1] - 2 / p[2];
    fr->Efficiency = exp(p[2]) - 1;
    fr->ExponentialEnd = p[1] - log(2 + sqrt(3)) / p[2];
    fr->Method = amplifies;
    fr->ReturnError[0] = !fitted;
    fr->ReturnError[1] = fitted && !amplifies;
    return Success;
}

/* 10 x the mean BaseStd of the amplifying wells, raised to at least 5 % of their smallest plateau;
 * -1 when none amplifies. plateau[w] is NAN for a well that doesn't; a NULL plateau takes the
 * sigmoid wells with Method 1 and their N. */
static double auto_threshold(const FittingResult *fr, const double *plateau, size_t count)
{
    double sum = 0, least = INFINITY;
    size_t k = 0;
    for (size_t w = 0; w < count; w++) {
        double top = plateau ? plateau[w] : fr[w].Method == 1 ? fr[w].SigmoidCoeff.N : NAN;
        if (isnan(top)) continue;
        sum += fr[w].BaseStd;
        least = fmin(least, top);
        k++;
    }
    return k ? fmax(10 * sum / k, 0.05 * least) : -1;
}

static int check_threshold(double threshold)
{
    return threshold != -1 && threshold <= 0
        ? pr_fail(InvalidArgument, "参数错误, 阈值应该大于0, 或为-1(自动计算)。") : Success;
}

int alg_sigmoid(const SigmoidCoeffParam *param, double *values, size_t length)
{
    if (length == 0) return pr_fail(InvalidArgument, "参数错误, 数据长度应该大于0。");
    for (size_t i = 0; i < length; i++) values[i] = sigmoid(param, values[i]);
    return Success;
}

int alg_sample_data_fitting(const double *p, size_t length, double *res)
{
    FittingResult fr = { 0 };
    int code = well_model(p, 1, length, &fr);
    if (code) return code;
    if (fr.ReturnError[0]) return pr_fail(Unknow, "拟合失败。");
    *res = fr.SigmoidCoeff.N;
    return Success;
}

int alg_run_smooth(double *p, size_t length)
{
    if (length == 0) return pr_fail(InvalidArgument, "参数错误, 数据长度应该大于0。");
    double y[length];
    memcpy(y, p, sizeof y);
    for (size_t i = 0; i < length; i++) {
        size_t lo = i ? i - 1 : 0, hi = i + 1 < length ? i + 1 : i;
        double sum = 0;
        for (size_t j = lo; j <= hi; j++) sum += y[j];
        p[i] = sum / (hi - lo + 1);
    }
    return Success;
}

/* Running lines over x = 0..n-1: each point gets the line fitted to the k points around it. With
 * cv, each point's leave-one-out residual size too. */
static void running_lines(const double *y, size_t n, size_t k, double *out, double *cv)
{
    for (size_t i = 0; i < n; i++) {
        size_t lo = i > k / 2 ? i - k / 2 : 0;
        if (lo + k > n) lo = n - k;
        double mx = 0, my = 0, sxx = 0, sxy = 0;
        for (size_t j = lo; j < lo + k; j++) { mx += j; my += y[j]; }
        mx /= k;
        my /= k;
        for (size_t j = lo; j < lo + k; j++) {
            sxx += (j - mx) * (j - mx);
            sxy += (j - mx) * (y[j] - my);
        }
        double dx = i - mx;
        out[i] = my + sxy / sxx * dx;
        if (cv) cv[i] = fabs(y[i] - out[i]) / (1 - 1.0 / k - dx * dx / sxx);
    }
}

/* Friedman's super smoother with spans 0.05, 0.2 and 0.5 of n; smoothness is the bass control. */
int alg_super_smooth(double *p, size_t length, int smoothness)
{
    if (smoothness < 0 || smoothness > 10) return pr_fail(OutOfRange, "参数错误, 平滑系数应该在0到10之间。");
    if (length < 5) return pr_fail(InvalidArgument, "参数错误, 数据点应该不少于5个。");
    static const double spans[3] = { 0.05, 0.2, 0.5 };
    size_t n = length, k[3];
    double s[3][n], r[3][n], span[n], tmp[n];
    for (int j = 0; j < 3; j++) k[j] = (size_t)fmax(3, round(spans[j] * n));
    for (int j = 0; j < 3; j++) {
        running_lines(p, n, k[j], s[j], tmp);
        running_lines(tmp, n, k[1], r[j], NULL);
    }
    for (size_t i = 0; i < n; i++) {
        int best = 0;
        for (int j = 1; j < 3; j++)
            if (r[j][i] < r[best][i]) best = j;
        span[i] = spans[best];
        if (r[2][i] > 0) span[i] += (spans[2] - span[i]) * pow(fmax(r[best][i], 0) / r[2][i], 10 - smoothness);
    }
    running_lines(span, n, k[1], tmp, NULL);
    for (size_t i = 0; i < n; i++) {
        double chosen = fmin(fmax(tmp[i], spans[0]), spans[2]);
        int j = chosen > spans[1];
        double f = (chosen - spans[j]) / (spans[j + 1] - spans[j]);
        span[i] = (1 - f) * s[j][i] + f * s[j + 1][i];
    }
    running_lines(span, n, k[0], p, NULL);
    return Success;
}

int alg_calc_threshold(FittingResult *pResults, size_t resultLen, const double *intensities,
                       size_t wellCount, size_t cycleCount, double *res)
{
    if (resultLen != wellCount) return pr_fail(InvalidArgument, "参数错误, 拟合结果数量应该与孔数一致。");
    for (size_t w = 0; w < wellCount; w++) {
        int code = well_model(intensities + w, wellCount, cycleCount, &pResults[w]);
        if (code) return code;
    }
    *res = auto_threshold(pResults, NULL, wellCount);
    return Success;
}

int alg_sigmoid_batch_calc_ct(const FittingResult *pResults, size_t resultLen, double threshold, double *ctOut)
{
    int code = check_threshold(threshold);
    if (code) return code;
    if (threshold == -1) threshold = auto_threshold(pResults, NULL, resultLen);
    for (size_t w = 0; w < resultLen; w++) {
        const SigmoidCoeffParam *s = &pResults[w].SigmoidCoeff;
        ctOut[w] = pResults[w].Method == 1 && threshold > 0 && threshold < s->N
            ? s->Cm - log(s->N / threshold - 1) / s->beta : -1;
    }
    return Success;
}

int alg_linear_batch_calc_ct(FittingResult *pResults, size_t resultLen, double threshold,
                             const double *intensities, size_t wellCount, size_t cycleCount,
                             double *baseLinearIntensities, double *ctOut)
{
    if (resultLen != wellCount) return pr_fail(InvalidArgument, "参数错误, 拟合结果数量应该与孔数一致。");
    int code = check_threshold(threshold);
    if (code) return code;
    double plateau[wellCount + 1], c[cycleCount + 1];
    for (size_t w = 0; w < wellCount; w++) {
        for (size_t i = 0; i < cycleCount; i++) c[i] = intensities[i * wellCount + w];
        if ((code = baseline(c, cycleCount, &pResults[w]))) return code;
        pResults[w].Method = 2;
        double top = c[0];
        for (size_t i = 0; i < cycleCount; i++) {
            baseLinearIntensities[i * wellCount + w] = c[i];
            top = fmax(top, c[i]);
        }
        plateau[w] = top > 10 * pResults[w].BaseStd ? top : NAN;
    }
    if (threshold == -1) threshold = auto_threshold(pResults, plateau, wellCount);
    for (size_t w = 0; w < wellCount; w++) {
        const double *v = baseLinearIntensities + w;
        ctOut[w] = -1;
        for (size_t i = 1; i < cycleCount && threshold > 0; i++) {
            double a = v[(i - 1) * wellCount], b = v[i * wellCount];
            if (a < threshold && b >= threshold) {
                ctOut[w] = i + (threshold - a) / (b - a);
                break;
            }
        }
    }
    return Success;
}
