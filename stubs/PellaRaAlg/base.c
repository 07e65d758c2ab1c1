/* Stand-in for the vendor's native PellaRaAlg library: version, errors, array release, the
 * FittingResult round trip, and the least-squares driver that the fitting files share. */
#include <math.h>
#include <stdlib.h>
#include <gsl/gsl_errno.h>
#include "pellara.h"

static _Thread_local const char *last_error = "";

/* GSL aborts on an error by default; its failures must come back as error codes instead. */
__attribute__((constructor)) static void pr_init(void) { gsl_set_error_handler_off(); }

int pr_fail(int code, const char *text)
{
    last_error = text;
    return code;
}

const char *version(void) { return "PellaRaAlg stand-in 1.0 (AlroFen, GSL)"; }

const char *get_last_error(void) { return last_error; }

int alg_darray_release(double **p)
{
    if (p == NULL) return pr_fail(InvalidArgument, "参数错误, 指针为空。");
    free(*p);
    *p = NULL;
    return Success;
}

int test_fitting_result(FittingResult *fr)
{
    if (fr == NULL) return pr_fail(InvalidArgument, "参数错误, 拟合结果为空。");
    fr->ExponentialEnd += 1; fr->Efficiency += 1; fr->Cy0 += 1; fr->LinregBl += 1;
    for (int i = 0; i < 8; i++) {
        fr->FitParam[i] += 1;
        fr->ReturnError[i] = !fr->ReturnError[i];
    }
    fr->Startpoint += 1; fr->Endpoint += 1; fr->Method += 1;
    fr->SigmoidCoeff.N += 1; fr->SigmoidCoeff.Cm += 1; fr->SigmoidCoeff.beta += 1;
    fr->BaseStd += 1;
    return Success;
}

int pr_nlinear(gsl_multifit_nlinear_fdf *fdf, double *x)
{
    gsl_multifit_nlinear_parameters par = gsl_multifit_nlinear_default_parameters();
    gsl_multifit_nlinear_workspace *w =
        gsl_multifit_nlinear_alloc(gsl_multifit_nlinear_trust, &par, fdf->n, fdf->p);
    if (w == NULL) return GSL_EINVAL;
    gsl_vector_view x0 = gsl_vector_view_array(x, fdf->p);
    int info, status = gsl_multifit_nlinear_init(&x0.vector, fdf, w);
    if (status == GSL_SUCCESS)
        status = gsl_multifit_nlinear_driver(500, 1e-10, 1e-10, 1e-10, NULL, NULL, &info, w);
    if (status == GSL_SUCCESS) {
        gsl_vector *pos = gsl_multifit_nlinear_position(w);
        for (size_t i = 0; i < fdf->p; i++)
            if (!isfinite(x[i] = gsl_vector_get(pos, i))) status = GSL_EFAILED;
    }
    gsl_multifit_nlinear_free(w);
    return status;
}
