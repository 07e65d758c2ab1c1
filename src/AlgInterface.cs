/*
 * Declares the P/Invoke entry points into one native library for curve fitting, smoothing, Ct
 * thresholds and values, standard curves, SD and RQ statistics, melting-curve correction,
 * interpolation and multi-Gaussian peak fitting. Buffers cross the boundary as raw nint pointers
 * with separate nuint lengths, so callers must supply unmanaged or pinned memory that stays valid
 * for the whole call. Every function except Version and LastError returns ErrorCode, with results
 * coming back through out or ref parameters or caller buffers. The multi-Gauss calls share two
 * kinds of native handle: an mgf object and a gauss coefficient object, each with its own release
 * call.
 */
using System;
using System.Runtime.InteropServices;
using System.Security;

namespace AlroFen
{
    internal static class AlgInterface
    {
        /// <summary>
        /// Every import names the library through this constant.
        /// </summary>
        private const string DllName = "PellaRaAlg.dll";
        
        /// <summary>
        /// Cdecl must match how the native exports were built; a mismatch corrupts the stack on
        /// 32-bit x86.
        /// </summary>
        private const CallingConvention Convention = CallingConvention.Cdecl;

        #region 基本功能

        /// <summary>
        /// Returns a raw pointer-sized value rather than an ErrorCode, so the caller has to
        /// interpret it.
        /// </summary>
        [DllImport(DllName, EntryPoint = "version", CallingConvention = Convention)]
        internal static extern nint Version();

        [DllImport(DllName, EntryPoint = "get_last_error", CallingConvention = Convention)]
        internal static extern nint LastError();

        /// <summary>
        /// The pointer is passed by ref, so the native side can change the caller's own variable,
        /// not just a copy.
        /// </summary>
        [DllImport(DllName, EntryPoint = "alg_darray_release", CallingConvention = Convention)]
        internal static extern ErrorCode DoubleArrayRelease(ref nint p);
        #endregion

        #region 荧光修正-样本扩增数据拟合

        /// <summary>
        /// Only a single double comes back, through res; the buffer is passed by pointer and
        /// length.
        /// </summary>
        [DllImport(DllName, EntryPoint = "alg_sample_data_fitting", CallingConvention = Convention)]
        internal static extern ErrorCode SampleDataFitting(nint p, nuint length, out double res);
        #endregion

        #region 荧光修正-校准物扩增数据拟合

        /// <summary>
        /// No output parameter exists, so any result can only return in the buffer at p or through
        /// the ErrorCode.
        /// </summary>
        [DllImport(DllName, EntryPoint = "alg_run_smooth", CallingConvention = Convention)]
        internal static extern ErrorCode RunSmoothAlg(nint p, nuint length);
        #endregion

        #region 数据平滑

        /// <summary>
        /// Same in-place shape as RunSmoothAlg, with an extra smoothness setting.
        /// </summary>
        [DllImport(DllName, EntryPoint = "alg_super_smooth", CallingConvention = Convention)]
        internal static extern ErrorCode SuperSmooth(nint p, nuint length, int smoothness);
        #endregion

        #region (校准物)计算Ct的阈值

        /// <summary>
        /// intensities is a managed double[] marshalled by the runtime, unlike the nint buffers
        /// elsewhere; no separate array length is passed, only wellCount and cycleCount.
        /// </summary>
        [DllImport(DllName, EntryPoint = "alg_calc_threshold", CallingConvention = Convention)]
        internal static extern ErrorCode CalcThresholdAlg(nint pResults, nuint resultLen, double[] intensities, nuint wellCount, nuint cycleCount, out double res);
        #endregion

        #region 批量计算Ct值

        /// <summary>
        /// ctOut is a plain pointer, not an out parameter, so the caller must allocate it before
        /// the call.
        /// </summary>
        [DllImport(DllName, EntryPoint = "alg_sigmoid_batch_calc_ct", CallingConvention = Convention)]
        internal static extern ErrorCode SigmoidBatchCalculateCt(nint pResults, nuint resultLen, double threshold, nint ctOut);

        /// <summary>
        /// Unlike the sigmoid variant, this one also needs the raw intensities grid and a
        /// baseLinearIntensities buffer.
        /// </summary>
        [DllImport(DllName, EntryPoint = "alg_linear_batch_calc_ct", CallingConvention = Convention)]
        internal static extern ErrorCode LinearBatchCalculateCt(nint pResults, nuint resultLen, double threshold, nint intensities, nuint wellCount, nuint cycleCount, nint baseLinearIntensities, nint ctOut);
        #endregion

        #region 内部公共函数：Sigmoid数学函数

        /// <summary>
        /// The struct goes by ref so it is passed as a pointer; the only other data is the values
        /// buffer.
        /// </summary>
        [DllImport(DllName, EntryPoint = "alg_sigmoid", CallingConvention = Convention)]
        internal static extern ErrorCode SigmoidF(ref SigmoidCoeffParam param, nint values, nuint length);

        #endregion

        #region 计算标准曲线

        /// <summary>
        /// ct and concentrations carry their own lengths; the fitted line and error are written
        /// into result.
        /// </summary>
        [DllImport(DllName, EntryPoint = "alg_calc_standard", CallingConvention = Convention)]
        internal static extern ErrorCode CalcStandardAlg(nint ct, nuint ctLength, nint concentrations, nuint concentrationLength, ref StdResult result);
        #endregion

        #region 重复性
        /// <summary>
        /// The native side hands back both a pointer and its element count, so the caller does not
        /// size this buffer.
        /// </summary>
        [DllImport(DllName, EntryPoint = "alg_calc_sd", CallingConvention = Convention)]
        internal static extern ErrorCode CalcSdAlg(ref RqSetting setting, nint values, nuint length, out nint result, out nuint resLength);

        #endregion

        #region RQ结果
        [DllImport(DllName, EntryPoint = "alg_calc_rq", CallingConvention = Convention)]
        internal static extern ErrorCode CalcRqAlg(ref RqSetting setting, nint middleResults, nuint middlelength, double controlMean, ref RqResult result);

        #endregion

        #region 熔解曲线修正

        /// <summary>
        /// Output length comes back separately because the corrected curve need not keep the input
        /// length.
        /// </summary>
        [DllImport(DllName, EntryPoint = "alg_melting", CallingConvention =Convention)]
        internal static extern ErrorCode Melting(nuint length, nint t, nint F, out nuint outLength, out nint outT, out nint outF);

        [DllImport(DllName, EntryPoint = "alg_melting_normalization", CallingConvention =Convention)]
        internal static extern ErrorCode MeltingNormalization(nint data, nuint length);
        #endregion

        #region 插值工具函数

        [DllImport(DllName, EntryPoint = "alg_increasing", CallingConvention = Convention)]
        internal static extern ErrorCode Increasing(double start, double step, nuint length, nint output);

        /// <summary>
        /// The caller-supplied output must be sized for the result implied by xLength and times.
        /// </summary>
        [DllImport(DllName, EntryPoint = "alg_interpolation_x", CallingConvention = Convention)]
        internal static extern ErrorCode InterpolationX(nint x, nuint xLength, nuint times, nint output);

        /// <summary>
        /// x and y share xyLength, while point and output share pointLength.
        /// </summary>
        [DllImport(DllName, EntryPoint = "alg_cubic_interpolation", CallingConvention = Convention)]
        internal static extern ErrorCode CubicInterpolation(nint x, nint y, nuint xyLength, nint point, nint output, nuint pointLength);

        #endregion

        #region 多高斯拟合

        #region 多高斯拟合-工具函数

        /// <summary>
        /// The returned mgf handle is the first argument of most later multi-Gauss calls.
        /// </summary>
        [DllImport(DllName, EntryPoint = "alg_mgf_create", CallingConvention = Convention)]
        internal static extern ErrorCode CreateMultiGaussFitting(nint t, nuint tSize, nint f, nuint fSize, ref GaussPeakProperty gpeakproperty, out nint mgf);

        [DllImport(DllName, EntryPoint = "alg_mgf_release", CallingConvention = Convention)]
        internal static extern ErrorCode ReleaseMultiGaussFitting(ref nint mgf);

        /// <summary>
        /// Builds a coefficient handle from an existing mgf object.
        /// </summary>
        [DllImport(DllName, EntryPoint = "alg_mgf_local_max_value_id", CallingConvention = Convention)]
        internal static extern ErrorCode LocalMaxValueId(nint mgf, out nint gaussCoeff);

        /// <summary>
        /// Takes raw t and f buffers instead of an mgf handle.
        /// </summary>
        [DllImport(DllName, EntryPoint = "alg_mgf_local_max_value_id_origin", CallingConvention = Convention)]
        internal static extern ErrorCode LocalMaxValueIdOrigin(nint t, nuint tSize, nint f, nuint fSize, out nint gaussCoeff);

        #endregion

        #region 实际多高斯拟合与模拟

        /// <summary>
        /// Works on handles only; no buffers or lengths are passed.
        /// </summary>
        [DllImport(DllName, EntryPoint = "alg_mgf_solve", CallingConvention = Convention)]
        internal static extern ErrorCode MgfSolve(nint mgf, nint gaussCoeff);

        /// <summary>
        /// Returns a native buffer and its length, both produced from the mgf and coefficient
        /// handles.
        /// </summary>
        [DllImport(DllName, EntryPoint = "alg_mgf_multi_gauss", CallingConvention = Convention)]
        internal static extern ErrorCode MgfMultiGauss(nint mgf, nint gaussCoeff, out nint output, out nuint outLength);

        [DllImport(DllName, EntryPoint = "alg_mgf_melting_stimulate", CallingConvention = Convention)]
        internal static extern ErrorCode MgfMeltingStimulate(nint mgf, nint gaussCoeff, ref SigmoidCoeffParam param, out nint output, out nuint outLength);

        [DllImport(DllName, EntryPoint = "alg_mgf_melting_stim_peak", CallingConvention = Convention)]
        internal static extern ErrorCode MgfMeltingStimPeak(nint mgf, nint gaussCoeff, ref SigmoidCoeffParam param, out nint output, out nuint outLength);

        #endregion

        #region 多高斯拟合-系数矩阵

        #region 系数矩阵滤波器

        /// <summary>
        /// Produces a new coefficient handle and leaves the input handle as a separate object.
        /// </summary>
        [DllImport(DllName, EntryPoint = "alg_mgf_coeff_filter", CallingConvention = Convention)]
        internal static extern ErrorCode CoeffFilter(ref GaussPeakProperty property, nint gaussCoeff, out nint outGaussCoeff);

        #endregion

        #region 结果测试(用来测试前端调用情况)

        [DllImport(DllName, EntryPoint = "test_fitting_result", CallingConvention = Convention)]
        internal static extern ErrorCode TestFittingResult(ref FittingResult fr);

        #endregion
        #region 多高斯-C对象C#交互

        [DllImport(DllName, EntryPoint = "alg_create_gausscoeff", CallingConvention = Convention)]
        internal static extern ErrorCode CreateGaussCoeff(out nint gaussCoeff);

        /// <summary>
        /// Each of the three arrays comes back with its own length.
        /// </summary>
        [DllImport(DllName, EntryPoint = "alg_get_gausscoeff_data", CallingConvention = Convention)]
        internal static extern ErrorCode GetGaussCoeffData(nint gaussCoeff, out nuint aLength, out nint a, out nuint muLength, out nint mu, out nuint sigmaLength, out nint sigma);

        [DllImport(DllName, EntryPoint = "alg_set_gausscoeff_data", CallingConvention = Convention)]
        internal static extern ErrorCode SetGaussCoeffData(nint gaussCoeff, nuint aLength, nint a, nuint muLength, nint mu, nuint sigmaLength, nint sigma);

        /// <summary>
        /// The handle goes by ref, as with the other release calls.
        /// </summary>
        [DllImport(DllName, EntryPoint = "alg_gausscoeff_release", CallingConvention = Convention)]
        internal static extern ErrorCode ReleaseGaussCoeff(ref nint gaussCoeff);

        #endregion

        #endregion

        #endregion
    }
}
