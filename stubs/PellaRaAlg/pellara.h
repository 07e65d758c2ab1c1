/* Stand-in for the vendor's native PellaRaAlg library: the types and helpers shared by the
 * replacement's files. The structs follow src/Dto.cs and src/PellaRaAlg.cs field by field. */
#ifndef PELLARA_H
#define PELLARA_H

#include <stdbool.h>
#include <stddef.h>
#include <gsl/gsl_multifit_nlinear.h>

enum { Success = 0, InvalidArgument = 10, OutOfRange = 20, Unknow = 100 };

typedef struct { double N, Cm, beta; } SigmoidCoeffParam;

typedef struct {
    double ExponentialEnd, Efficiency, Cy0, LinregBl;
    double FitParam[8];
    short Startpoint, Endpoint, Method;
    SigmoidCoeffParam SigmoidCoeff;
    double BaseStd;
    bool ReturnError[8];
} FittingResult;

typedef struct { double Slope, Intercept, Error, Coefficient; } StdResult;

typedef struct { int Alg, TubeKind, ErrBarKind, ConfidenceLevel, StandardDeviations; } RqSetting;

typedef struct { double Mean, SD, SE, RQ, RqMin, RqMax, DeltaDeltaCt; } RqResult;

typedef struct {
    double MinPeakHeight, MaxPeakWidth, MinPeakWidth, MinDistanceBetweenPeak, PeakQuality;
} GaussPeakProperty;

/* Stores text for get_last_error and returns code. */
int pr_fail(int code, const char *text);

/* Fits fdf by GSL's trust-region least squares, starting from and writing back x (fdf->p values).
 * Returns 0 when the fit converged to finite values. */
int pr_nlinear(gsl_multifit_nlinear_fdf *fdf, double *x);

#endif
