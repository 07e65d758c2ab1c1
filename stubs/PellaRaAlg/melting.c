/* Stand-in for the vendor's native PellaRaAlg library: melting curves and the interpolation tools. */
#include <math.h>
#include <stdlib.h>
#include <gsl/gsl_spline.h>
#include "pellara.h"

int alg_melting(size_t length, const double *t, const double *F, size_t *outLength, double **outT, double **outF)
{
    *outLength = 0;
    *outT = *outF = NULL;
    if (length < 2) return pr_fail(InvalidArgument, "参数错误, 熔解数据至少需要2个点。");
    for (size_t i = 0; i + 1 < length; i++)
        if (t[i + 1] == t[i]) return pr_fail(InvalidArgument, "参数错误, 相邻温度不能相同。");
    *outT = malloc((length - 1) * sizeof(double));
    *outF = malloc((length - 1) * sizeof(double));
    if (*outT == NULL || *outF == NULL) return pr_fail(Unknow, "内存不足。");
    for (size_t i = 0; i + 1 < length; i++) {
        (*outT)[i] = t[i];
        (*outF)[i] = -(F[i + 1] - F[i]) / (t[i + 1] - t[i]);
    }
    *outLength = length - 1;
    return Success;
}

int alg_melting_normalization(double *data, size_t length)
{
    if (length == 0) return pr_fail(InvalidArgument, "参数错误, 数据长度应该大于0。");
    double lo = data[0], hi = data[0];
    for (size_t i = 0; i < length; i++) {
        lo = fmin(lo, data[i]);
        hi = fmax(hi, data[i]);
    }
    if (hi == lo) return pr_fail(InvalidArgument, "参数错误, 数据最大值与最小值相同。");
    for (size_t i = 0; i < length; i++) data[i] = (data[i] - lo) / (hi - lo);
    return Success;
}

int alg_increasing(double start, double step, size_t length, double *output)
{
    if (length == 0) return pr_fail(InvalidArgument, "参数错误, 长度应该大于0。");
    for (size_t i = 0; i < length; i++) output[i] = start + i * step;
    return Success;
}

int alg_interpolation_x(const double *x, size_t xLength, size_t times, double *output)
{
    if (xLength == 0 || times == 0) return pr_fail(InvalidArgument, "无效输入。");
    for (size_t i = 0; i + 1 < xLength; i++)
        for (size_t j = 0; j < times; j++) output[i * times + j] = x[i] + (x[i + 1] - x[i]) * j / times;
    output[(xLength - 1) * times] = x[xLength - 1];
    return Success;
}

int alg_cubic_interpolation(const double *x, const double *y, size_t xyLength, const double *point,
                            double *output, size_t pointLength)
{
    if (xyLength < 3) return pr_fail(InvalidArgument, "参数错误, 三次插值至少需要3个点。");
    for (size_t i = 0; i + 1 < xyLength; i++)
        if (!(x[i] < x[i + 1])) return pr_fail(InvalidArgument, "参数错误, x 应该严格递增。");
    for (size_t i = 0; i < pointLength; i++)
        if (!(point[i] >= x[0] && point[i] <= x[xyLength - 1])) return pr_fail(OutOfRange, "插值点超出范围。");
    gsl_spline *spline = gsl_spline_alloc(gsl_interp_cspline, xyLength);
    gsl_interp_accel *acc = gsl_interp_accel_alloc();
    if (spline == NULL || acc == NULL || gsl_spline_init(spline, x, y, xyLength)) {
        gsl_spline_free(spline);
        gsl_interp_accel_free(acc);
        return pr_fail(Unknow, "插值失败。");
    }
    for (size_t i = 0; i < pointLength; i++) output[i] = gsl_spline_eval(spline, point[i], acc);
    gsl_spline_free(spline);
    gsl_interp_accel_free(acc);
    return Success;
}
