/* Stand-in for the vendor's native PellaRaAlg library: the standard curve, replicate statistics and
 * the relative quantity (RQ) by the comparative Ct method. */
#include <math.h>
#include <stdlib.h>
#include <gsl/gsl_cdf.h>
#include <gsl/gsl_fit.h>
#include <gsl/gsl_statistics_double.h>
#include "pellara.h"

int alg_calc_standard(const double *ct, size_t ctLength, const double *concentrations,
                      size_t concentrationLength, StdResult *result)
{
    if (ctLength != concentrationLength) return pr_fail(InvalidArgument, "参数错误, Ct/浓度 数据长度应该一致。");
    if (ctLength < 2) return pr_fail(InvalidArgument, "参数错误, 标准曲线至少需要2个点。");
    size_t n = ctLength;
    double x[n], c0, c1, cov00, cov01, cov11, sumsq, error = 0;
    for (size_t i = 0; i < n; i++) {
        if (!(concentrations[i] > 0)) return pr_fail(InvalidArgument, "参数错误, 浓度应该大于0。");
        x[i] = log10(concentrations[i]);
    }
    gsl_fit_linear(x, 1, ct, 1, n, &c0, &c1, &cov00, &cov01, &cov11, &sumsq);
    for (size_t i = 0; i < n; i++) error += fabs(ct[i] - (c0 + c1 * x[i]));
    result->Slope = c1;
    result->Intercept = c0;
    result->Error = error / n;
    result->Coefficient = 1 - sumsq / gsl_stats_tss(ct, 1, n);
    return Success;
}

/* The caller reads the result but never releases it, so the library keeps it until the next call. */
static _Thread_local double *last_sd;

int alg_calc_sd(const RqSetting *setting, const double *values, size_t length, double **result, size_t *resLength)
{
    if (length == 0) return pr_fail(InvalidArgument, "参数错误, 数据长度应该大于0。");
    free(last_sd);
    if ((last_sd = malloc(4 * sizeof(double))) == NULL) return pr_fail(Unknow, "内存不足。");
    double mean = gsl_stats_mean(values, 1, length);
    double sd = length > 1 ? gsl_stats_sd_m(values, 1, length, mean) : 0;
    last_sd[0] = mean;
    last_sd[1] = sd;
    last_sd[2] = sd / sqrt(length);
    last_sd[3] = length;
    *result = last_sd;
    *resLength = 4;
    return Success;
}

int alg_calc_rq(const RqSetting *setting, const double *middleResults, size_t middlelength,
                double controlMean, RqResult *result)
{
    if (middlelength != 4) return pr_fail(InvalidArgument, "参数错误, 中间结果长度应该为4。");
    if (setting->Alg != 1 || setting->TubeKind != 1) return pr_fail(InvalidArgument, "参数错误, 不支持的算法或管类型。");
    double mean = middleResults[0], sd = middleResults[1], se = middleResults[2], n = middleResults[3], k;
    if (setting->ErrBarKind == 1) {
        k = setting->StandardDeviations * sd;
    } else if (setting->ErrBarKind == 0) {
        if (setting->ConfidenceLevel <= 0 || setting->ConfidenceLevel >= 100)
            return pr_fail(OutOfRange, "参数错误, 置信水平应该在0到100之间。");
        k = n > 1 ? gsl_cdf_tdist_Pinv(0.5 + setting->ConfidenceLevel / 200.0, n - 1) * se : 0;
    } else {
        return pr_fail(InvalidArgument, "参数错误, 不支持的误差线类型。");
    }
    result->Mean = mean;
    result->SD = sd;
    result->SE = se;
    result->DeltaDeltaCt = mean - controlMean;
    result->RQ = pow(2, -result->DeltaDeltaCt);
    result->RqMin = pow(2, -(result->DeltaDeltaCt + k));
    result->RqMax = pow(2, -(result->DeltaDeltaCt - k));
    return Success;
}
