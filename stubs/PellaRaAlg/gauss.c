/* Stand-in for the vendor's native PellaRaAlg library: Gauss coefficient sets and multi-Gaussian
 * fitting of melt peaks. Peak k is a_k exp(-(t - mu_k)^2 / (2 sigma_k^2)); its width is its FWHM. */
#include <math.h>
#include <stdlib.h>
#include <string.h>
#include "pellara.h"

#define FWHM_PER_SIGMA 2.3548200450309493 /* 2 sqrt(2 ln 2) */

typedef struct { double *v[3]; size_t n[3]; } GaussCoeff; /* a, mu, sigma */

typedef struct { double *t, *f; size_t n; GaussPeakProperty property; } MultiGaussFitting;

static double *copy(const double *src, size_t n)
{
    double *dst = n ? malloc(n * sizeof(double)) : NULL;
    if (dst) memcpy(dst, src, n * sizeof(double));
    return dst;
}

static void coeff_set(GaussCoeff *gc, int k, const double *src, size_t n)
{
    free(gc->v[k]);
    gc->v[k] = copy(src, n);
    gc->n[k] = n;
}

static GaussCoeff *coeff_new(size_t k, const double *a, const double *mu, const double *sigma)
{
    GaussCoeff *gc = calloc(1, sizeof(GaussCoeff));
    coeff_set(gc, 0, a, k);
    coeff_set(gc, 1, mu, k);
    coeff_set(gc, 2, sigma, k);
    return gc;
}

/* The number of peaks in gc, whose a, mu and sigma must have one length. */
static int peak_count(const GaussCoeff *gc, size_t *k)
{
    if (gc == NULL) return pr_fail(InvalidArgument, "参数错误, 高斯系数为空。");
    if (gc->n[0] != gc->n[1] || gc->n[1] != gc->n[2])
        return pr_fail(InvalidArgument, "参数错误, a/mu/sigma 数据长度应该一致。");
    *k = gc->n[0];
    return Success;
}

static double peak(double a, double mu, double sigma, double t)
{
    double d = (t - mu) / sigma;
    return a * exp(-d * d / 2);
}

/* Where f falls to half of f[i], walking from i in direction dir; the curve's end if it never does. */
static double half_edge(const double *t, const double *f, size_t n, size_t i, ptrdiff_t dir)
{
    double half = f[i] / 2;
    for (ptrdiff_t j = i; j + dir >= 0 && j + dir < (ptrdiff_t)n; j += dir)
        if (f[j + dir] <= half) return t[j] + (f[j] - half) / (f[j] - f[j + dir]) * (t[j + dir] - t[j]);
    return dir > 0 ? t[n - 1] : t[0];
}

/* A peak at every interior local maximum of f, its sigma from the FWHM around it. */
static GaussCoeff *find_peaks(const double *t, const double *f, size_t n)
{
    double a[n + 1], mu[n + 1], sigma[n + 1];
    size_t k = 0;
    for (size_t i = 1; i + 1 < n; i++) {
        if (!(f[i] > f[i - 1] && f[i] >= f[i + 1] && f[i] > 0)) continue;
        a[k] = f[i];
        mu[k] = t[i];
        sigma[k++] = (half_edge(t, f, n, i, 1) - half_edge(t, f, n, i, -1)) / FWHM_PER_SIGMA;
    }
    return coeff_new(k, a, mu, sigma);
}

/* The k peaks of in that pass the property's height and width, in order of mu; of two closer than
 * MinDistanceBetweenPeak the lower goes, the highest peaks choosing first. */
static GaussCoeff *filter(const GaussCoeff *in, size_t k, const GaussPeakProperty *p)
{
    const double *a = in->v[0], *mu = in->v[1], *sigma = in->v[2];
    size_t order[k + 1], m = 0;
    for (size_t i = 0; i < k; i++) {
        double width = FWHM_PER_SIGMA * sigma[i];
        if (a[i] < p->MinPeakHeight || width < p->MinPeakWidth * (1 - p->PeakQuality)
            || (p->MaxPeakWidth > 0 && width > p->MaxPeakWidth * (1 + p->PeakQuality))) continue;
        size_t j = m++;
        for (; j > 0 && mu[order[j - 1]] > mu[i]; j--) order[j] = order[j - 1];
        order[j] = i;
    }
    int state[m + 1]; /* 0 open, 1 kept, -1 dropped */
    memset(state, 0, sizeof state);
    for (;;) {
        size_t top = m;
        for (size_t x = 0; x < m; x++)
            if (!state[x] && (top == m || a[order[x]] > a[order[top]])) top = x;
        if (top == m) break;
        state[top] = 1;
        for (size_t x = 0; x < m; x++)
            if (!state[x] && fabs(mu[order[x]] - mu[order[top]]) < p->MinDistanceBetweenPeak) state[x] = -1;
    }
    double ka[m + 1], kmu[m + 1], ksigma[m + 1];
    size_t kept = 0;
    for (size_t x = 0; x < m; x++)
        if (state[x] == 1) {
            ka[kept] = a[order[x]];
            kmu[kept] = mu[order[x]];
            ksigma[kept++] = sigma[order[x]];
        }
    return coeff_new(kept, ka, kmu, ksigma);
}

int alg_create_gausscoeff(GaussCoeff **gaussCoeff)
{
    *gaussCoeff = calloc(1, sizeof(GaussCoeff));
    return *gaussCoeff ? Success : pr_fail(Unknow, "内存不足。");
}

int alg_set_gausscoeff_data(GaussCoeff *gc, size_t aLength, const double *a, size_t muLength, const double *mu,
                            size_t sigmaLength, const double *sigma)
{
    if (gc == NULL) return pr_fail(InvalidArgument, "参数错误, 高斯系数为空。");
    coeff_set(gc, 0, a, aLength);
    coeff_set(gc, 1, mu, muLength);
    coeff_set(gc, 2, sigma, sigmaLength);
    return Success;
}

int alg_get_gausscoeff_data(const GaussCoeff *gc, size_t *aLength, double **a, size_t *muLength, double **mu,
                            size_t *sigmaLength, double **sigma)
{
    if (gc == NULL) return pr_fail(InvalidArgument, "参数错误, 高斯系数为空。");
    *a = copy(gc->v[0], *aLength = gc->n[0]);
    *mu = copy(gc->v[1], *muLength = gc->n[1]);
    *sigma = copy(gc->v[2], *sigmaLength = gc->n[2]);
    return Success;
}

int alg_gausscoeff_release(GaussCoeff **gc)
{
    if (gc == NULL || *gc == NULL) return pr_fail(InvalidArgument, "参数错误, 高斯系数为空。");
    for (int k = 0; k < 3; k++) free((*gc)->v[k]);
    free(*gc);
    *gc = NULL;
    return Success;
}

int alg_mgf_create(const double *t, size_t tSize, const double *f, size_t fSize,
                   const GaussPeakProperty *gpeakproperty, MultiGaussFitting **mgf)
{
    if (tSize != fSize) return pr_fail(InvalidArgument, "参数错误, t/f 数据长度应该一致。");
    if (tSize < 3) return pr_fail(InvalidArgument, "参数错误, 数据点应该不少于3个。");
    MultiGaussFitting *m = malloc(sizeof(MultiGaussFitting));
    if (m == NULL) return pr_fail(Unknow, "内存不足。");
    *m = (MultiGaussFitting){ copy(t, tSize), copy(f, fSize), tSize, *gpeakproperty };
    *mgf = m;
    return Success;
}

int alg_mgf_release(MultiGaussFitting **mgf)
{
    if (mgf == NULL || *mgf == NULL) return pr_fail(InvalidArgument, "参数错误, 多高斯拟合对象为空。");
    free((*mgf)->t);
    free((*mgf)->f);
    free(*mgf);
    *mgf = NULL;
    return Success;
}

int alg_mgf_local_max_value_id_origin(const double *t, size_t tSize, const double *f, size_t fSize, GaussCoeff **gaussCoeff)
{
    if (tSize != fSize) return pr_fail(InvalidArgument, "参数错误, t/f 数据长度应该一致。");
    *gaussCoeff = find_peaks(t, f, tSize);
    return Success;
}

int alg_mgf_local_max_value_id(const MultiGaussFitting *mgf, GaussCoeff **gaussCoeff)
{
    GaussCoeff *peaks = find_peaks(mgf->t, mgf->f, mgf->n);
    *gaussCoeff = filter(peaks, peaks->n[0], &mgf->property);
    return alg_gausscoeff_release(&peaks);
}

int alg_mgf_coeff_filter(const GaussPeakProperty *property, const GaussCoeff *gaussCoeff, GaussCoeff **outGaussCoeff)
{
    size_t k = 0;
    int code = peak_count(gaussCoeff, &k);
    if (code) return code;
    *outGaussCoeff = filter(gaussCoeff, k, property);
    return Success;
}

/* The fit's parameters are a, mu and sigma of each peak in turn. */
static int gauss_f(const gsl_vector *p, void *data, gsl_vector *f)
{
    const MultiGaussFitting *m = data;
    for (size_t i = 0; i < m->n; i++) {
        double sum = -m->f[i];
        for (size_t j = 0; j < p->size; j += 3)
            sum += peak(gsl_vector_get(p, j), gsl_vector_get(p, j + 1), gsl_vector_get(p, j + 2), m->t[i]);
        gsl_vector_set(f, i, sum);
    }
    return GSL_SUCCESS;
}

static int gauss_df(const gsl_vector *p, void *data, gsl_matrix *J)
{
    const MultiGaussFitting *m = data;
    for (size_t i = 0; i < m->n; i++)
        for (size_t j = 0; j < p->size; j += 3) {
            double a = gsl_vector_get(p, j), s = gsl_vector_get(p, j + 2), d = (m->t[i] - gsl_vector_get(p, j + 1)) / s;
            double g = peak(1, 0, 1, d);
            gsl_matrix_set(J, i, j, g);
            gsl_matrix_set(J, i, j + 1, a * g * d / s);
            gsl_matrix_set(J, i, j + 2, a * g * d * d / s);
        }
    return GSL_SUCCESS;
}

int alg_mgf_solve(const MultiGaussFitting *mgf, GaussCoeff *gaussCoeff)
{
    size_t k = 0;
    int code = peak_count(gaussCoeff, &k);
    if (code) return code;
    if (k == 0) return pr_fail(InvalidArgument, "参数错误, 高斯系数中没有峰。");
    double p[3 * k];
    for (size_t j = 0; j < 3 * k; j++) p[j] = gaussCoeff->v[j % 3][j / 3];
    gsl_multifit_nlinear_fdf fdf = { .f = gauss_f, .df = gauss_df, .n = mgf->n, .p = 3 * k, .params = (void *)mgf };
    if (pr_nlinear(&fdf, p)) return pr_fail(Unknow, "多高斯拟合失败。");
    for (size_t j = 0; j < 3 * k; j++) gaussCoeff->v[j % 3][j / 3] = j % 3 == 2 ? fabs(p[j]) : p[j];
    return Success;
}

enum { PEAKS, MELTING, MELTING_PEAK };

/* At each t of mgf: the sum of the peaks, or the simulated melting curve F with the sigmoid
 * background s, or its melt peak -dF/dt. */
static int simulate(const MultiGaussFitting *mgf, const GaussCoeff *gc, const SigmoidCoeffParam *s, int kind,
                    double **output, size_t *outLength)
{
    size_t k = 0;
    int code = peak_count(gc, &k);
    if (code) return code;
    double *out = malloc(mgf->n * sizeof(double));
    if (out == NULL) return pr_fail(Unknow, "内存不足。");
    const double *a = gc->v[0], *mu = gc->v[1], *sigma = gc->v[2];
    for (size_t i = 0; i < mgf->n; i++) {
        double t = mgf->t[i], sum = 0;
        for (size_t j = 0; j < k; j++)
            sum += kind == MELTING ? a[j] * sigma[j] * sqrt(M_PI / 2) * erfc((t - mu[j]) / (sigma[j] * M_SQRT2))
                                   : peak(a[j], mu[j], sigma[j], t);
        if (kind != PEAKS) {
            double b = 1 / (1 + exp(-s->beta * (t - s->Cm)));
            sum += kind == MELTING ? s->N * b : -s->N * s->beta * b * (1 - b);
        }
        out[i] = sum;
    }
    *output = out;
    *outLength = mgf->n;
    return Success;
}

int alg_mgf_multi_gauss(const MultiGaussFitting *mgf, const GaussCoeff *gaussCoeff, double **output, size_t *outLength)
{
    return simulate(mgf, gaussCoeff, NULL, PEAKS, output, outLength);
}

int alg_mgf_melting_stimulate(const MultiGaussFitting *mgf, const GaussCoeff *gaussCoeff,
                              const SigmoidCoeffParam *param, double **output, size_t *outLength)
{
    return simulate(mgf, gaussCoeff, param, MELTING, output, outLength);
}

int alg_mgf_melting_stim_peak(const MultiGaussFitting *mgf, const GaussCoeff *gaussCoeff,
                              const SigmoidCoeffParam *param, double **output, size_t *outLength)
{
    return simulate(mgf, gaussCoeff, param, MELTING_PEAK, output, outLength);
}
