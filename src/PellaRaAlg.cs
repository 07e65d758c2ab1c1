/*
 * Wraps the AlgInterface calls for curve fitting, smoothing, threshold and Ct calculation,
 * standard and relative quantification, melting analysis, interpolation and multi-Gauss fitting.
 * Most wrappers copy managed arrays into CoTaskMem buffers, make the call, and pass the returned
 * ErrorCode to ErrorHandle, which throws before any output is read back. Buffers allocated here
 * are freed with FreeCoTaskMem in finally blocks, while arrays handed back by AlgInterface are
 * freed with DoubleArrayRelease. GaussCoeff and MultiGaussFitting hold IntPtr handles that their
 * finalizers release. After each call that changes a coefficient handle, GetGaussCoeffData copies
 * its values into the owning GaussCoeff's managed arrays.
 */
using System;
using System.Runtime.InteropServices;
using System.Collections.ObjectModel;

namespace AlroFen
{
    /// <summary>
    /// Represents the result of fitting an S-curve for qPCR analysis.
    /// </summary>
    [StructLayout(LayoutKind.Sequential)]
    public struct FittingResult
    {
        /// <summary>
        /// The end value of the exponential phase of the S-curve.
        /// </summary>
        public double ExponentialEnd;

        /// <summary>
        /// The amplification efficiency of the reaction.
        /// </summary>
        public double Efficiency;

        /// <summary>
        /// The initial fluorescence value (Cy0) of the reaction.
        /// </summary>
        public double Cy0;

        /// <summary>
        /// Intercept of base line.
        /// </summary>
        public double LinregBl;

        /// <summary>
        /// Array of fit parameters. Contains 8 elements.
        /// Index [0] represents the Rmax value.
        /// </summary>
        [MarshalAs(UnmanagedType.ByValArray, SizeConst = 8, ArraySubType = UnmanagedType.R8)]
        public double[] FitParam;

        /// <summary>
        /// The starting cycle point for fitting.
        /// </summary>
        public short Startpoint;

        /// <summary>
        /// The ending cycle point for fitting.
        /// </summary>
        public short Endpoint;

        /// <summary>
        /// The method used for curve fitting.
        /// </summary>
        public short Method;

        /// <summary>
        /// 4 Paramaters of sigmoid.
        /// </summary>
        public SigmoidCoeffParam SigmoidCoeff;

        /// <summary>
        /// Fitting residual standard deviation
        /// </summary>
        public double BaseStd;

        /// <summary>
        /// Array of boolean values representing whether fitting error occurred.
        /// Contains 8 elements.
        /// </summary>
        [MarshalAs(UnmanagedType.ByValArray, SizeConst = 8, ArraySubType = UnmanagedType.I1)]
        public bool[] ReturnError;

        /// <summary>
        /// Initializes a new instance of the <see cref="FittingResult"/> struct.
        /// </summary>
        public FittingResult()
        {
            // Array creation, default(FittingResult) and new FittingResult[n] do not run this
            // constructor, so in those cases FitParam and ReturnError stay null and the scalar
            // fields are zero.
            ExponentialEnd = 0.0;
            Efficiency = 0.0;
            Cy0 = 0.0;
            LinregBl = 0.0;
            // The length of 8 matches SizeConst on the ByValArray attribute, which fixes how many
            // elements are marshaled for this field. The same holds for ReturnError.
            FitParam = new double[8];
            Startpoint = 0;
            Endpoint = 0;
            Method = 0;
            BaseStd = 0.0;
            ReturnError = new bool[8];
            // SigmoidCoeffParam is set to its all-default value here. Its fields are filled by the
            // fitting calls.
            SigmoidCoeff = default(SigmoidCoeffParam);
        }

    }

    /// <summary>
    /// Represents the configuration settings for the RQ analysis.
    /// </summary>
    [StructLayout(LayoutKind.Sequential)]
    public struct RqSetting
    {
        /// <summary>
        /// Specifies the algorithm to use for RQ analysis.
        /// </summary>
        public int Alg;

        /// <summary>
        /// Specifies the tube type for RQ analysis.
        /// </summary>
        public int TubeKind;

        /// <summary>
        /// Specifies the error bar type for RQ analysis.
        /// </summary>
        public int ErrBarKind;

        /// <summary>
        /// Specifies the confidence level for RQ analysis.
        /// </summary>
        public int ConfidenceLevel;

        /// <summary>
        /// Specifies the number of standard deviations for RQ analysis.
        /// </summary>
        public int StandardDeviations;

        /// <summary>
        /// Initializes a new instance of the <see cref="RqSetting"/> struct.
        /// </summary>
        public RqSetting()
        {
            // These values apply only when the struct is built with new RqSetting().
            // default(RqSetting) and array elements get zero in every field.
            Alg = 1;
            TubeKind = 1;
            ErrBarKind = 1;
            ConfidenceLevel = 0;
            StandardDeviations = 1;
        }
    }

    /// <summary>
    /// Provides methods for performing calculations and analysis using the PellaRa algorithm.
    /// </summary>
    public static class PellaRaAlg
    {
        /// <summary>
        /// Gets the version of the PellaRa algorithm library.
        /// </summary>
        public static string Version()
        {
            // The pointer from AlgInterface is read as an ANSI string and copied into a managed
            // string. PtrToStringAnsi returns null for IntPtr.Zero. The pointer itself is not
            // freed here.
            var ptr = AlgInterface.Version();
            return Marshal.PtrToStringAnsi(ptr);
        }

        /// <summary>
        /// Gets the last error message from the PellaRa algorithm library.
        /// </summary>
        public static string LastError()
        {
            // ErrorHandle reads this message after a failed call, so it has to be read before
            // another call can replace it.
            var ptr = AlgInterface.LastError();
            return Marshal.PtrToStringAnsi(ptr);
        }

        /// <summary>
        /// Handles the error code by throwing an exception if the code indicates failure.
        /// </summary>
        /// <param name="code">The error code.</param>
        private static void ErrorHandle(ErrorCode code)
        {
            // Turns a failure code into an exception. Success returns at once. Any other code
            // reads LastError and throws a type chosen by code. The wrappers call this right after
            // their AlgInterface call, so a failure throws before any output buffer is copied into
            // managed arrays. Their finally blocks still free the buffers.
            if (code == ErrorCode.Success) return;
            var error = LastError();
            // A null or empty message from LastError is replaced with a fixed text, so the
            // exception always carries a message.
            if (string.IsNullOrEmpty(error)) error = "未知错误。";
            // InvalidArgument and OutOfRange map to the matching argument exceptions. Every other
            // failing code becomes a plain Exception. The OutOfRange case passes null as the
            // parameter name and the message as the second argument.
            throw code switch
            {
                ErrorCode.InvalidArgument => new ArgumentException(error),
                ErrorCode.OutOfRange => new ArgumentOutOfRangeException(null, error),
                _ => new Exception(error),
            };
        }

        /// <summary>
        /// 测试fittingResult
        /// </summary>
        /// <param name="result">拟合算法结果</param>
        /// <returns>错误代码</returns>
        public static ErrorCode TestFittingResult(ref FittingResult result)
        {
            // Unlike the other wrappers, this returns the raw code without calling ErrorHandle, so
            // a failure does not throw. The struct is passed by ref, so the call can modify the
            // caller's value.
            return AlgInterface.TestFittingResult(ref result);
        }


        /// <summary>
        /// Performs data fitting using the sample data.
        /// </summary>
        /// <param name="values">The input array of values for fitting.</param>
        public static double SampleDataFittingAlg(double[] values)
        {
            // The input is copied into an unmanaged buffer and the single result comes back
            // through the out parameter. The finally frees the buffer even when ErrorHandle
            // throws.
            var ptrValues = IntPtr.Zero;

            try
            {
                // The buffer holds 8 bytes per value. For example, 40 values need 320 bytes.
                ptrValues = Marshal.AllocCoTaskMem(sizeof(double) * values.Length);
                Marshal.Copy(values, 0, ptrValues, values.Length);
                ErrorCode code;
                double result;
                code = AlgInterface.SampleDataFitting(ptrValues, (nuint)values.Length, out result);
                ErrorHandle(code);
                return result;
            }
            finally
            {
                if (ptrValues != IntPtr.Zero) Marshal.FreeCoTaskMem(ptrValues);
            }
        }

        /// <summary>
        /// Performs a smoothing operation on the input array using the underlying algorithm.
        /// </summary>
        /// <param name="values">The input array of values for smoothing.</param>
        /// <returns>An array of smoothed values.</returns>
        public static double[] RunSmoothAlg(double[] values)
        {
            // The same buffer is both input and output: the call smooths it in place and the
            // contents are then copied into a new array of the same length. The caller's array is
            // never written.
            var ptrValues = IntPtr.Zero;

            try
            {
                ptrValues = Marshal.AllocCoTaskMem(sizeof(double) * values.Length);
                Marshal.Copy(values, 0, ptrValues, values.Length);
                ErrorCode code
                    = AlgInterface.RunSmoothAlg(ptrValues, (nuint)values.Length);
                ErrorHandle(code);


                double[] result = new double[values.Length];
                Marshal.Copy(ptrValues, result, 0, result.Length);
                return result;
            }
            finally
            {
                if (ptrValues != IntPtr.Zero) Marshal.FreeCoTaskMem(ptrValues);
            }
        }


        /// <summary>
        /// 超级平滑
        /// </summary>
        /// <param name="values">荧光值</param>
        /// <param name="smoothness">平滑系数</param>
        /// <returns>平滑结果</returns>
        public static double[] SuperSmoothAlg(double[] values, int smoothness)
        {
            // Same in-place pattern as RunSmoothAlg. smoothness is passed through unchanged and
            // not checked here.
            var ptrValues = IntPtr.Zero;

            try
            {
                ptrValues = Marshal.AllocCoTaskMem(sizeof(double) * values.Length);
                Marshal.Copy(values, 0, ptrValues, values.Length);
                ErrorCode code
                    = AlgInterface.SuperSmooth(ptrValues, (nuint)values.Length, smoothness);
                ErrorHandle(code);


                double[] result = new double[values.Length];
                Marshal.Copy(ptrValues, result, 0, result.Length);
                return result;
            }
            finally
            {
                if (ptrValues != IntPtr.Zero) Marshal.FreeCoTaskMem(ptrValues);
            }
            
        }

        /// <summary>
        /// 阈值计算
        /// </summary>
        /// <param name="fr">拟合算法结果</param>
        /// <param name="intensities">不区分孔位的平滑后的荧光值，w1c1,w2c1,...,w1c2,.... etc</param>
        /// <param name="wellCount">孔数</param>
        /// <param name="cycleCount">循环数</param>
        /// <returns>阈值，找不到是返回-1</returns>
        public static double CalcThresholdAlg(ref FittingResult[] fr, double[] intensities, int wellCount, int cycleCount)
        {
            // Every FittingResult is marshaled into one contiguous buffer that the call may
            // update. The updated structs are then read back into a new array that replaces the
            // caller's array.
            var ptrFr = IntPtr.Zero;
            try
            {
                ptrFr = StructureListToPtr(fr);
                // This check runs after the struct buffer is allocated, so on failure the finally
                // frees that buffer. Example: 96 wells and 40 cycles need at least 3840
                // intensities. Extra values are allowed.
                if (intensities.Length < wellCount * cycleCount) throw new ArgumentException("参数错误, 荧光值数量应该不少于孔数乘以循环数。");
                // intensities goes to AlgInterface as a managed array. Only fr is copied into a
                // manual buffer.
                var code = AlgInterface.CalcThresholdAlg(ptrFr, (nuint)fr.Length, intensities, (nuint)wellCount, (nuint)cycleCount, out var threshold);
                ErrorHandle(code);
                // The ref parameter is reassigned to a freshly built array. Any other reference to
                // the old array keeps the old values.
                PtrToStructureList(out fr, ptrFr, fr.Length);
                return threshold;
            }
            finally
            {
                if (ptrFr != IntPtr.Zero) Marshal.FreeCoTaskMem(ptrFr);
            }
        }

        /// <summary>
        /// Performs batch Sigmoid calculation using the provided FittingResult array and a calculation threshold.
        /// </summary>
        /// <param name="fr">The FittingResult array used for calculation.</param>
        /// <param name="threshold">The calculation(FAM or ROX) threshold(Set this to -1 if threshold auto calculated).</param>
        /// <returns>An array of calculated results.</returns>
        public static double[] SigmoidBatchCalculateCt(FittingResult[] fr,  double threshold)
        {
            // fr is not passed by ref, so changes the call makes to the marshaled structs are
            // discarded. Only the per-entry results are returned.
            var ptrFr = IntPtr.Zero;
            var ptrResults = IntPtr.Zero;

            try
            {
                ptrFr = StructureListToPtr(fr);
                // One double is allocated per FittingResult. The call writes one result per entry,
                // so 96 entries give 96 results.
                ptrResults = Marshal.AllocCoTaskMem(sizeof(double) * fr.Length);
                ErrorCode code = AlgInterface.SigmoidBatchCalculateCt(ptrFr, (nuint)fr.Length, threshold, ptrResults);
                ErrorHandle(code);
                double[] results = new double[fr.Length];
                Marshal.Copy(ptrResults, results, 0, results.Length);
                return results;
                
            }
            finally
            {
                if (ptrFr != IntPtr.Zero) Marshal.FreeCoTaskMem(ptrFr);
                if (ptrResults != IntPtr.Zero) Marshal.FreeCoTaskMem(ptrResults);
            }
        }

        /// <summary>
        /// Performs batch linear calculation using the provided FittingResult array, a calculation (FAM or ROX) threshold, intensities, well count, and cycle count.
        /// </summary>
        /// <param name="fr">The FittingResult array used for calculation.</param>
        /// <param name="threshold">The calculation (FAM or ROX) threshold(Set this to -1 if threshold auto calculated).</param>
        /// <param name="intensities">The array of raw intensity values.</param>
        /// <param name="wellCount">The number of wells in the experiment.</param>
        /// <param name="cycleCount">The number of cycles in the experiment.</param>
        /// <param name="baseLinearIntensities">The base linear intensities.</param>
        /// <returns>An array of calculated linear Ct values.</returns>
        public static double[] LinearBatchCalculateCt(ref FittingResult[] fr, double threshold, double[] intensities, int wellCount, int cycleCount, out double[,] baseLinearIntensities)
        {
            // Uses four unmanaged buffers: structs, one Ct per entry, input intensities and
            // corrected curves. The finally frees each one that was allocated, so a throw partway
            // through leaves nothing allocated.
            var ptrFr = IntPtr.Zero;
            var ptrCt = IntPtr.Zero;
            var ptrIntensities = IntPtr.Zero;
            var ptrLines = IntPtr.Zero;

            try
            {
                // As in CalcThresholdAlg, the structs may be updated by the call and are read back
                // into a new array assigned to fr.
                ptrFr = StructureListToPtr(fr);
                ptrCt = Marshal.AllocCoTaskMem(sizeof(double) * fr.Length);
                // Sized from wellCount * cycleCount, not intensities.Length, and the Copy below
                // fills exactly that many values. Example: 96 wells x 40 cycles needs 3840 doubles.
                ptrIntensities = Marshal.AllocCoTaskMem(sizeof(double) * wellCount * cycleCount);
                ptrLines = Marshal.AllocCoTaskMem(sizeof(double) * wellCount * cycleCount);
                Marshal.Copy(intensities, 0, ptrIntensities, wellCount * cycleCount);
                // ptrCt receives one Ct per well and ptrLines the baseline-corrected curves in the
                // same cycle-major layout as the input.
                var code = AlgInterface.LinearBatchCalculateCt(ptrFr, (nuint)fr.Length, threshold, ptrIntensities, (nuint)wellCount,(nuint)cycleCount, ptrLines, ptrCt);
                ErrorHandle(code);
                PtrToStructureList(out fr, ptrFr, fr.Length);
                double[] ctResult = new double[fr.Length];
                Marshal.Copy(ptrCt, ctResult, 0, ctResult.Length);
                // The flat output is cycle-major, so the value for cycle c and well w is at c *
                // wellCount + w. Example: with 96 wells, cycle 2 and well 5 is at 2 * 96 + 5 =
                // 197. The loop turns this into [cycle, well] indexing.
                baseLinearIntensities = new double[cycleCount, wellCount];
                double[] buffer = new double[cycleCount * wellCount];
                Marshal.Copy(ptrLines, buffer, 0,cycleCount*wellCount);
                for (int c = 0; c < cycleCount; c++)
                {
                    for (int w = 0; w < wellCount; w++)
                    {
                        baseLinearIntensities[c, w] = buffer[c * wellCount + w];
                    }
                }
                return ctResult;
            }
            finally
            {
                if (ptrFr != IntPtr.Zero) Marshal.FreeCoTaskMem(ptrFr);
                if (ptrCt != IntPtr.Zero) Marshal.FreeCoTaskMem(ptrCt);
                if (ptrIntensities != IntPtr.Zero) Marshal.FreeCoTaskMem(ptrIntensities);
                if (ptrLines != IntPtr.Zero) Marshal.FreeCoTaskMem(ptrLines);
            }
        }


        /// <summary>
        /// 求解x坐标对应的y值
        /// </summary>
        /// <param name="param">计算S曲线的参数</param>
        /// <param name="values">x坐标输入</param>
        /// <returns>对应y坐标</returns>
        public static double[] SigmoidF(SigmoidCoeffParam param, double[] values)
        {
            // The x values are overwritten in place with the curve values and then copied out.
            // param is a copy, so changes the call makes to it do not reach the caller.
            var ptrValues = IntPtr.Zero;

            try
            {
                ptrValues = Marshal.AllocCoTaskMem(sizeof(double) * values.Length);
                Marshal.Copy(values, 0, ptrValues, values.Length);
                ErrorCode code
                    = AlgInterface.SigmoidF(ref param, ptrValues, (nuint)values.Length);
                ErrorHandle(code);

                double[] result = new double[values.Length];
                Marshal.Copy(ptrValues, result, 0, result.Length);
                return result;
            }
            finally
            {
                if (ptrValues != IntPtr.Zero) Marshal.FreeCoTaskMem(ptrValues);
            }
        }

        /// <summary>
        /// 标曲计算
        /// </summary>
        /// <param name="ct">CT值</param>
        /// <param name="concentrations">浓度</param>
        /// <returns></returns>
        public static StdResult CalcStandardAlg(double[] ct,double[] concentrations)
        {
            // Both arrays are copied into separate buffers and their lengths are passed
            // independently. The result struct starts at its default value and is filled through
            // ref.
            var ptrCt = IntPtr.Zero;
            var ptrConcentrations = IntPtr.Zero;

            try
            {
                ptrCt = Marshal.AllocCoTaskMem(sizeof(double) * ct.Length);
                Marshal.Copy(ct, 0, ptrCt, ct.Length);
                ptrConcentrations = Marshal.AllocCoTaskMem(sizeof(double) * concentrations.Length);
                Marshal.Copy(concentrations, 0, ptrConcentrations, concentrations.Length);
                StdResult result = default(StdResult);
                ErrorCode code = AlgInterface.CalcStandardAlg(ptrCt, (nuint)ct.Length, ptrConcentrations, (nuint)concentrations.Length, ref result);
                ErrorHandle(code);
                return result;
            }
            finally
            {
                if (ptrCt != IntPtr.Zero) Marshal.FreeCoTaskMem(ptrCt);
                if (ptrConcentrations != IntPtr.Zero) Marshal.FreeCoTaskMem(ptrConcentrations);
            }
        }

        /// <summary>
        /// 样本计算
        /// </summary>
        /// <param name="setting">相对计算设置</param>
        /// <param name="values">驻留值/CT值</param>
        /// <returns>样本计算结果</returns>
        public static double[] CalcSdAlg(RqSetting setting,double[] values)
        {
            // The call allocates its own output and returns a pointer plus a count. The managed
            // array is sized from that count, not from the input length. setting is the local
            // copy, so the caller's struct does not change.
            var ptrValues = IntPtr.Zero;

            try
            {
                ptrValues = Marshal.AllocCoTaskMem(sizeof(double) * values.Length);
                Marshal.Copy(values, 0, ptrValues, values.Length);
                ErrorCode code;
                IntPtr results;
                nuint resultsCount;
                code = AlgInterface.CalcSdAlg(ref setting, ptrValues, (nuint)values.Length, out results, out resultsCount);
                ErrorHandle(code);
                // A count of zero gives an empty array.
                double[] managedResults = new double[resultsCount];
                Marshal.Copy(results, managedResults, 0, managedResults.Length);
                return managedResults;
            }
            finally
            {
                if (ptrValues != IntPtr.Zero) Marshal.FreeCoTaskMem(ptrValues);
            }
        }


        /// <summary>
        /// 相对设置计算
        /// </summary>
        /// <param name="setting">相对计算设置</param>
        /// <param name="middleResults">CalcSdAlg会计算的中间值</param>
        /// <param name="controlMean">对照均值</param>
        /// <returns>相对设置结果</returns>
        public static RqResult CalcRqAlg(RqSetting setting, double[] middleResults, double controlMean)
        {
            // The buffer is allocated inside the try, so the finally releases it if the copy or
            // the call throws. The RqResult starts at its default and is filled through ref.
            var ptrMiddleResults = IntPtr.Zero;
            try
            {
                var rqResult = default(RqResult);
                ptrMiddleResults = Marshal.AllocCoTaskMem(sizeof(double) * middleResults.Length);
                Marshal.Copy(middleResults, 0, ptrMiddleResults, middleResults.Length);
                var code = AlgInterface.CalcRqAlg(ref setting, ptrMiddleResults, (nuint)middleResults.Length,controlMean, ref rqResult);
                ErrorHandle(code);
                return rqResult;
            }
            finally
            {
                if(ptrMiddleResults != IntPtr.Zero) Marshal.FreeCoTaskMem(ptrMiddleResults);
            }
        }

        /// <summary>
        /// 熔解曲线计算
        /// </summary>
        /// <param name="t">温度数组</param>
        /// <param name="F">荧光值数组</param>
        /// <param name="outT">输出温度，解析结果不包含t数组最后一个温度</param>
        /// <param name="outF">输出荧光</param>
        /// <exception cref="ArgumentException">t和F长度不一致</exception>
        public static void Melting(double[] t, double[] F, out double[] outT, out double[] outF)
        {
            // The lengths are checked before any allocation, so a mismatch throws without touching
            // unmanaged memory. A single length is then passed for both arrays.
            if (t.Length != F.Length)
            {
                throw new ArgumentException("参数错误, t/F 数据长度应该一致。");
            }
            var ptrT = IntPtr.Zero;
            var ptrF = IntPtr.Zero;
            var ptrOutT = IntPtr.Zero;
            var ptrOutF = IntPtr.Zero;
            try
            {
                ptrT = Marshal.AllocCoTaskMem(sizeof(double) * t.Length);
                ptrF = Marshal.AllocCoTaskMem(sizeof(double) * F.Length);
                Marshal.Copy(t, 0, ptrT, t.Length);
                Marshal.Copy(F, 0, ptrF, F.Length);
                ErrorCode code;
                nuint count;
                // The call allocates both output arrays and reports a single count for them. They
                // are owned by AlgInterface and so are freed with DoubleArrayRelease, not
                // FreeCoTaskMem.
                code = AlgInterface.Melting((nuint)t.Length, ptrT, ptrF, out count, out ptrOutT, out ptrOutF);
                ErrorHandle(code);
                // outT and outF are assigned only on success. If ErrorHandle throws, the exception
                // leaves the method before they are set.
                outT = new double[count];
                outF = new double[count];
                Marshal.Copy(ptrOutT, outT, 0, outT.Length);
                Marshal.Copy(ptrOutF, outF, 0, outF.Length);
            }
            finally
            {
                if (ptrT != IntPtr.Zero) Marshal.FreeCoTaskMem(ptrT);
                if (ptrF != IntPtr.Zero) Marshal.FreeCoTaskMem(ptrF);
                if (ptrOutT != IntPtr.Zero) AlgInterface.DoubleArrayRelease(ref ptrOutT);
                if (ptrOutF != IntPtr.Zero) AlgInterface.DoubleArrayRelease(ref ptrOutF);
            }
        }

        /// <summary>
        /// 熔解曲线归一化
        /// </summary>
        /// <param name="data">荧光数据</param>
        public static double[] MeltingNormalization(double[] data)
        {
            // Normalizes in place in the unmanaged buffer and copies the result into a new array,
            // leaving data itself unchanged.
            var ptrData = IntPtr.Zero;

            try
            {
                ptrData = Marshal.AllocCoTaskMem(sizeof(double) * data.Length);
                Marshal.Copy(data, 0, ptrData, data.Length);
                var code = AlgInterface.MeltingNormalization(ptrData, (nuint)data.Length);
                ErrorHandle(code);
                double[] buffer = new double[data.Length];
                Marshal.Copy(ptrData, buffer, 0, buffer.Length);
                return buffer;
            }
            finally
            {
                if (ptrData != IntPtr.Zero) Marshal.FreeCoTaskMem(ptrData);
            }
        }


        /// <summary>
        /// 构造以start为起点，step为步长的长度为length的数组
        /// </summary>
        /// <param name="start">起点</param>
        /// <param name="step">步长</param>
        /// <param name="length">长度</param>
        /// <returns>构造的数组</returns>
        /// <exception cref="ArgumentException">长度应该大于0</exception>
        public static double[] Increasing(double start, double step, int length)
        {
            // The length is validated before allocation, so zero or a negative value throws
            // ArgumentException. The call fills a buffer of exactly length doubles.
            if (length <= 0) throw new ArgumentException($"{nameof(length)} 必需大于0");
            var ptr = IntPtr.Zero;
            try
            {
                ptr = Marshal.AllocCoTaskMem(sizeof(double) * length);

                ErrorCode code = AlgInterface.Increasing(start, step, (nuint)length, ptr);
                ErrorHandle(code);
                double[] values = new double[length];
                Marshal.Copy(ptr, values, 0, length);
                return values;
            }finally
            {
                if (ptr != IntPtr.Zero) Marshal.FreeCoTaskMem(ptr);
            }
        }


        /// <summary>
        /// 在已知xn-1和xn坐标之间插入times-1 个坐标,比如[0,7],times=7计算为[0,1,2,3,4,5,6,7]
        /// </summary>
        /// <param name="x">输入，顺序</param>
        /// <param name="times">插值倍数，例如times =1，插入1-1=0个坐标；times=2,插入2-1=1个坐标</param>
        /// <returns>插值结果</returns>
        /// <exception cref="ArgumentException">无效输入</exception>
        public static double[] InterpolationX(double[] x, int times)
        {
            var ptrX = IntPtr.Zero;
            var ptrResult = IntPtr.Zero;
            try
            {
                // The output size follows from inserting times-1 points between each pair of
                // neighbours. Example: 2 inputs with times 7 give (2-1)*7+1 = 8 values; 5 inputs
                // with times 2 give 9. An empty x with times 2 gives -1 and throws, while an empty
                // x with times 1 gives 0 and passes.
                int length = (x.Length - 1) * times + 1;
                if (length < 0) throw new ArgumentException("无效输入。");
                ptrX = Marshal.AllocCoTaskMem(sizeof(double) * x.Length);
                ptrResult = Marshal.AllocCoTaskMem(sizeof(double) * length);
                Marshal.Copy(x, 0, ptrX, x.Length);
                ErrorCode code = AlgInterface.InterpolationX(ptrX, (nuint)x.Length, (nuint)times, ptrResult);
                ErrorHandle(code);
                double[] result = new double[length];
                Marshal.Copy(ptrResult, result, 0, length);
                return result;
            }finally
            {
                if (ptrX != IntPtr.Zero) Marshal.FreeCoTaskMem(ptrX);
                if(ptrResult != IntPtr.Zero) Marshal.FreeCoTaskMem(ptrResult);
            }
        }

        /// <summary>
        /// 计算点插值结果,采取三次插值方法
        /// </summary>
        /// <param name="x">x坐标，顺序</param>
        /// <param name="y">y坐标</param>
        /// <param name="point">需要插值的x坐标</param>
        /// <returns>插值结果</returns>
        public static double[] CubicInterpolation(double[] x, double[] y,double[] point)
        {
            var ptrX = IntPtr.Zero;
            var ptrY = IntPtr.Zero;
            var ptrPoint = IntPtr.Zero;
            var ptrResult = IntPtr.Zero;
            try
            {
                ptrX = Marshal.AllocCoTaskMem(sizeof(double) * x.Length);
                ptrY = Marshal.AllocCoTaskMem(sizeof(double) * y.Length);
                ptrPoint = Marshal.AllocCoTaskMem(sizeof(double) * point.Length);
                // The check comes after three buffers are allocated, and the finally frees them. y
                // may be longer than x, but only x.Length is passed as the point count.
                if (y.Length < x.Length) throw new ArgumentException("参数错误, y 数据长度应该不小于 x。");
                ptrResult = Marshal.AllocCoTaskMem(sizeof(double) * point.Length);
                Marshal.Copy(x, 0, ptrX, x.Length);
                Marshal.Copy(y, 0, ptrY, y.Length);
                Marshal.Copy(point, 0, ptrPoint, point.Length);
                // One result is written per query point, so the result buffer and the returned
                // array both have point.Length entries.
                var code = AlgInterface.CubicInterpolation(ptrX, ptrY, (nuint)x.Length, ptrPoint, ptrResult, (nuint)point.Length);
                ErrorHandle(code);
                double[] result  =new double[point.Length];
                Marshal.Copy(ptrResult, result, 0, point.Length);
                return result;
            }
            finally
            {
                if (ptrX != IntPtr.Zero) Marshal.FreeCoTaskMem(ptrX);
                if (ptrY != IntPtr.Zero) Marshal.FreeCoTaskMem(ptrY);
                if (ptrPoint != IntPtr.Zero) Marshal.FreeCoTaskMem(ptrPoint);
                if (ptrResult != IntPtr.Zero) Marshal.FreeCoTaskMem(ptrResult);
            }

        }

        /// <summary>
        /// Returns the raw handle that MultiGaussFitting stores and later releases in its
        /// finalizer. The t and f buffers are freed once the call returns. gpeakproperty is a local
        /// copy passed by ref.
        /// </summary>
        internal static IntPtr CreateMultiGaussFitting(double[] t, double[] f, GaussPeakProperty gpeakproperty)
        {
            var ptrT = IntPtr.Zero;
            var ptrF = IntPtr.Zero;
            try
            {
                ptrT = Marshal.AllocCoTaskMem(sizeof(double) * t.Length);
                ptrF = Marshal.AllocCoTaskMem(sizeof(double) * f.Length);
                Marshal.Copy(t, 0, ptrT, t.Length);
                Marshal.Copy(f, 0, ptrF, f.Length);
                ErrorCode code = AlgInterface.CreateMultiGaussFitting(ptrT,(nuint)t.Length,ptrF,(nuint)f.Length,ref gpeakproperty, out var instance);
                ErrorHandle(code);
                return instance;
            }
            finally
            {
                if(ptrT!=IntPtr.Zero) Marshal.FreeCoTaskMem(ptrT);
                if(ptrF!=IntPtr.Zero) Marshal.FreeCoTaskMem(ptrF);
            }
        }

        /// <summary>
        /// The handle is passed by ref, so the call can change the caller's field directly.
        /// </summary>
        internal static void ReleaseMultiGaussFitting(ref IntPtr mgf)
        {
            ErrorCode code = AlgInterface.ReleaseMultiGaussFitting(ref mgf);
            ErrorHandle(code);
        }

        /// <summary>
        /// The returned handle is wrapped right away, so the new GaussCoeff owns it and its
        /// finalizer releases it even if reading its data throws.
        /// </summary>
        internal static GaussCoeff LocalMaxValueId(IntPtr mgf)
        {
            ErrorCode code;
            IntPtr gaussCoeff;
            code = AlgInterface.LocalMaxValueId(mgf, out gaussCoeff);
            ErrorHandle(code);
            GaussCoeff result = new GaussCoeff(gaussCoeff);
            GetGaussCoeffData(result);
            return result;
        }

        /// <summary>
        /// Ownership passes in steps. If the call or ErrorHandle throws after a handle comes back,
        /// the finally releases it. Once the GaussCoeff wraps the handle, the local is cleared so
        /// the finally does not release a handle the object now owns.
        /// </summary>
        internal static GaussCoeff LocalMaxValueIdOrigin(double[] t, double[] f)
        {
            var ptrT = IntPtr.Zero;
            var ptrF = IntPtr.Zero;
            var gaussCoeff = IntPtr.Zero;
            try
            {
                ptrT = Marshal.AllocCoTaskMem(sizeof(double) * t.Length);
                ptrF = Marshal.AllocCoTaskMem(sizeof(double) * f.Length);
                Marshal.Copy(t, 0, ptrT, t.Length);
                Marshal.Copy(f, 0, ptrF, f.Length);
                ErrorCode code = AlgInterface.LocalMaxValueIdOrigin(ptrT, (nuint)t.Length, ptrF, (nuint)f.Length, out gaussCoeff);
                ErrorHandle(code);
                GaussCoeff result = new GaussCoeff(gaussCoeff);
                gaussCoeff = IntPtr.Zero;
                GetGaussCoeffData(result);
                return result;
            }
            finally
            {
                if (ptrT != IntPtr.Zero) Marshal.FreeCoTaskMem(ptrT);
                if (ptrF != IntPtr.Zero) Marshal.FreeCoTaskMem(ptrF);
                if(gaussCoeff != IntPtr.Zero) AlgInterface.ReleaseGaussCoeff(ref gaussCoeff);
            }
        }

        /// <summary>
        /// The coefficient handle is updated by the call, and GetGaussCoeffData then refreshes the
        /// object's managed arrays to match.
        /// </summary>
        internal static void MgfSolve(MultiGaussFitting multiGaussFitting, GaussCoeff gaussCoeff)
        {
            ErrorCode code = AlgInterface.MgfSolve(multiGaussFitting.Instance, gaussCoeff.Instance);
            ErrorHandle(code);
            GetGaussCoeffData(gaussCoeff);
        }

        /// <summary>
        /// The output array is allocated by the call together with its count. It is copied into
        /// managed memory and then released with DoubleArrayRelease in the finally.
        /// </summary>
        internal static double[] MgfMultiGauss(MultiGaussFitting multiGaussFitting, GaussCoeff gaussCoeff)
        {
            IntPtr arrInstance = IntPtr.Zero;
            try
            {
                ErrorCode code;
                nuint count;
                code = AlgInterface.MgfMultiGauss(multiGaussFitting.Instance, gaussCoeff.Instance, out arrInstance, out count);
                ErrorHandle(code);
                double[] result = new double[count];
                Marshal.Copy(arrInstance, result, 0, result.Length);
                return result;
            }
            finally
            {
                if(arrInstance != IntPtr.Zero) AlgInterface.DoubleArrayRelease(ref arrInstance);
            }
        }

        /// <summary>
        /// param is passed by ref from the caller, so any change the call makes to it is visible to
        /// the caller.
        /// </summary>
        internal static  double[] MgfMeltingStimulate(MultiGaussFitting multiGaussFitting, GaussCoeff gaussCoeff, ref SigmoidCoeffParam param)
        {
            IntPtr arrInstance = IntPtr.Zero;
            try
            {
                ErrorCode code;
                nuint count;
                code = AlgInterface.MgfMeltingStimulate(multiGaussFitting.Instance, gaussCoeff.Instance, ref param, out arrInstance,out count);
                ErrorHandle(code);
                double[] result = new double[count];
                Marshal.Copy(arrInstance, result, 0, result.Length);
                return result;
            }
            finally
            {
                if(arrInstance != IntPtr.Zero) AlgInterface.DoubleArrayRelease(ref arrInstance);
            }
        }

        /// <summary>
        /// Same as MgfMeltingStimulate except that param is taken by value, so changes made by the
        /// call stay in the local copy.
        /// </summary>
        internal static double[] MgfMeltingStimPeak(MultiGaussFitting multiGaussFitting, GaussCoeff gaussCoeff, SigmoidCoeffParam param)
        {
            IntPtr arrInstance = IntPtr.Zero;
            try
            {
                ErrorCode code;
                nuint count;
                code = AlgInterface.MgfMeltingStimPeak(multiGaussFitting.Instance, gaussCoeff.Instance, ref param, out arrInstance, out count);
                ErrorHandle(code);
                double[] result = new double[count];
                Marshal.Copy(arrInstance, result, 0, result.Length);
                return result;
            }
            finally
            {
                if(arrInstance != IntPtr.Zero) AlgInterface.DoubleArrayRelease(ref arrInstance);
            }
        }

        /// <summary>
        /// Same ownership pattern as LocalMaxValueIdOrigin. The new handle is released here only if
        /// wrapping does not happen, and after that the returned GaussCoeff owns it.
        /// </summary>
        internal static GaussCoeff CoeffFilter(GaussCoeff inGaussCoeff, GaussPeakProperty property)
        {
            IntPtr outGaussCoeff = IntPtr.Zero;
            try
            {
                ErrorCode code = AlgInterface.CoeffFilter(ref property, inGaussCoeff.Instance, out outGaussCoeff);
                ErrorHandle(code);
                GaussCoeff result = new GaussCoeff(outGaussCoeff);
                outGaussCoeff = IntPtr.Zero;
                GetGaussCoeffData(result);
                return result;
            }
            finally
            {
                if(outGaussCoeff != IntPtr.Zero) AlgInterface.ReleaseGaussCoeff(ref outGaussCoeff);
            }
        }

        /// <summary>
        /// Used only by the public GaussCoeff constructor. A failure throws from that constructor
        /// before any object holds a handle.
        /// </summary>
        internal static IntPtr CreateGaussCoeff()
        {
            ErrorCode code;
            IntPtr gaussCoeff;
            code = AlgInterface.CreateGaussCoeff(out gaussCoeff);
            ErrorHandle(code);
            return gaussCoeff;
        }

        /// <summary>
        /// Replaces all three managed arrays with fresh copies of the handle's data, so earlier
        /// ReadOnlyCollection views keep showing the old values. A count of zero gives Array.Empty,
        /// so the fields are never left null. The three arrays returned by the call are released in
        /// the finally even if a copy fails.
        /// </summary>
        internal static void GetGaussCoeffData(GaussCoeff gaussCoeff)
        {
            IntPtr a = IntPtr.Zero;
            IntPtr mu = IntPtr.Zero;
            IntPtr sigma = IntPtr.Zero;
            try
            {
                ErrorCode code;
                nuint aCount, muCount, sigmaCount;
                code = AlgInterface.GetGaussCoeffData(gaussCoeff.Instance, out aCount, out a, out muCount, out mu, out sigmaCount ,out sigma);
                ErrorHandle(code);
                if (aCount > 0)
                {
                    gaussCoeff.a = new double[aCount];
                    Marshal.Copy(a,gaussCoeff.a,0,(int)aCount);
                }
                else
                {
                    gaussCoeff.a = Array.Empty<double>();
                }
                if (muCount > 0)
                {
                    gaussCoeff.mu = new double[muCount];
                    Marshal.Copy(mu, gaussCoeff.mu, 0, (int)muCount);
                }
                else
                {
                    gaussCoeff.mu = Array.Empty<double>();
                }
                if (sigmaCount > 0)
                {
                    gaussCoeff.sigma = new double[sigmaCount];
                    Marshal.Copy(sigma, gaussCoeff.sigma, 0, (int)sigmaCount);
                }
                else
                {
                    gaussCoeff.sigma = Array.Empty<double>();
                }

            }
            finally
            {
                if(a !=  IntPtr.Zero) AlgInterface.DoubleArrayRelease(ref a);
                if(mu !=  IntPtr.Zero) AlgInterface.DoubleArrayRelease(ref mu);
                if(sigma !=  IntPtr.Zero) AlgInterface.DoubleArrayRelease(ref sigma);
            }
        }

        /// <summary>
        /// An empty array leaves its pointer at IntPtr.Zero and passes a count of 0. Nonempty
        /// arrays go in temporary buffers, freed once the call returns.
        /// </summary>
        internal static void SetGaussCoeffData(GaussCoeff gaussCoeff)
        {
            IntPtr ptrA = IntPtr.Zero;
            IntPtr ptrMu = IntPtr.Zero;
            IntPtr ptrSigma = IntPtr.Zero;
            try
            {
                var a = gaussCoeff.a;
                var mu = gaussCoeff.mu;
                var sigma = gaussCoeff.sigma;

                if (a.Length != 0)
                {
                    ptrA = Marshal.AllocCoTaskMem(sizeof(double) * a.Length);
                    Marshal.Copy(a,0,ptrA,a.Length);
                }
                if (mu.Length != 0)
                {
                    ptrMu = Marshal.AllocCoTaskMem(sizeof(double) * mu.Length);
                    Marshal.Copy(mu,0,ptrMu,mu.Length);
                }
                if (sigma.Length != 0)
                {
                    ptrSigma = Marshal.AllocCoTaskMem(sizeof(double) * sigma.Length);
                    Marshal.Copy(sigma,0,ptrSigma,sigma.Length);
                }
                ErrorCode code = AlgInterface.SetGaussCoeffData(gaussCoeff.Instance, (nuint)a.Length, ptrA, (nuint)mu.Length, ptrMu,(nuint) sigma.Length,ptrSigma);
                ErrorHandle(code);
            }
            finally
            {
                if(ptrA != IntPtr.Zero) Marshal.FreeCoTaskMem(ptrA);
                if(ptrMu != IntPtr.Zero) Marshal.FreeCoTaskMem(ptrMu);
                if(ptrSigma != IntPtr.Zero) Marshal.FreeCoTaskMem(ptrSigma);
            }
        }

        /// <summary>
        /// The handle is passed by ref so the call can change the caller's field. Finalizers of
        /// both wrapper classes reach this method.
        /// </summary>
        internal static void ReleaseGaussCoeff(ref IntPtr gc)
        {
            ErrorCode code;
            code = AlgInterface.ReleaseGaussCoeff(ref gc);
            ErrorHandle(code);
        }

        #region Marshal Tools


        /// <summary>
        /// Lays structs out back to back with the unmanaged size from Marshal.SizeOf. Example: for
        /// three structs of size s, they sit at offsets 0, s and 2s. fDeleteOld is false because
        /// the memory is freshly allocated. The caller frees the buffer with FreeCoTaskMem.
        /// </summary>
        private static IntPtr StructureListToPtr<T>(T[] values)
        {
            var sizeOfT = Marshal.SizeOf(typeof(T));
            var ptrBuffer = Marshal.AllocCoTaskMem(sizeOfT * values.Length);
            var ptr = ptrBuffer;
            for (int i = 0; i < values.Length; i++,ptr += sizeOfT)
            {
                Marshal.StructureToPtr(values[i], ptr, false);
            }
            return ptrBuffer;
        }

        /// <summary>
        /// Reverses StructureListToPtr with the same stride, building a new array of count
        /// elements. Callers pass the original array length as count.
        /// </summary>
        private static void PtrToStructureList<T>(out T[] values, IntPtr ptr,int count)
        {
            var ptrTemp = ptr;
            var sizeOfT = Marshal.SizeOf(typeof(T));
            values = new T[count];
            for (int i = 0; i < count; i++,ptrTemp += sizeOfT)
            {
                values[i] = (T)Marshal.PtrToStructure(ptrTemp, typeof(T));
            }
        }
        #endregion
    }


    /// <summary>
    /// Holds one coefficient handle plus managed copies of its three arrays, read through read-only
    /// views. The public constructor creates a new handle, the internal one takes ownership of a
    /// handle returned by another call, and the finalizer releases it. SetData pushes arrays to the
    /// handle, and GetData pulls them back.
    /// </summary>
    public class GaussCoeff
    {
        /// <summary>
        /// Not cleared in this class, so the finalizer releases any nonzero handle once.
        /// </summary>
        internal IntPtr Instance;

        /// <summary>
        /// All three arrays start empty rather than null, so SetGaussCoeffData and the properties
        /// work before any data is loaded.
        /// </summary>
        internal double[] a = Array.Empty<double>();

        internal double[] mu = Array.Empty<double>();

        internal double[] sigma = Array.Empty<double>();

        /// <summary>
        /// Each get builds a new read-only wrapper over the current array, so a view taken earlier
        /// keeps the old array once GetData assigns new ones.
        /// </summary>
        public ReadOnlyCollection<double> A => new ReadOnlyCollection<double>(a);

        public ReadOnlyCollection<double> Mu => new ReadOnlyCollection<double>(mu);

        public ReadOnlyCollection<double> Sigma => new ReadOnlyCollection<double>(sigma);

        public GaussCoeff()
        {
            Instance = PellaRaAlg.CreateGaussCoeff();
        }

        /// <summary>
        /// Takes ownership of the handle without reading data. Callers in this file call
        /// GetGaussCoeffData right after.
        /// </summary>
        internal GaussCoeff(IntPtr instance)
        {
            Instance = instance;
        }

        ~GaussCoeff()
        {
            if (Instance != IntPtr.Zero)
            {
                PellaRaAlg.ReleaseGaussCoeff(ref Instance);
            }
        }

        /// <summary>
        /// The caller's arrays are stored by reference, not copied, and are then written to the
        /// handle. Later changes to those arrays are seen by the properties but are not pushed to
        /// the handle unless SetData is called again.
        /// </summary>
        public void SetData(double[] a, double[] mu, double[] sigma)
        {
            this.a = a;
            this.mu = mu;
            this.sigma = sigma;
            PellaRaAlg.SetGaussCoeffData(this);
        }

        public void GetData()
        {
            PellaRaAlg.GetGaussCoeffData(this);
        }
    }



    /// <summary>
    /// Wraps a fitting handle built from t and f values and a peak setting. The instance methods
    /// pass this handle together with a GaussCoeff handle to the PellaRaAlg wrappers, and the
    /// finalizer releases it.
    /// </summary>
    public class MultiGaussFitting
    {
        internal IntPtr Instance;

        public MultiGaussFitting(double[] t, double[] f, GaussPeakProperty gpeakproperty)
        {
            Instance = PellaRaAlg.CreateMultiGaussFitting(t, f, gpeakproperty);
        }

        ~MultiGaussFitting()
        {
            if (Instance != IntPtr.Zero)
            {
                PellaRaAlg.ReleaseMultiGaussFitting(ref Instance);
            }
        }

        /// <summary>
        /// Each call returns a new GaussCoeff owning its own handle.
        /// </summary>
        public GaussCoeff LocalMaxValueId()
        {
            return PellaRaAlg.LocalMaxValueId(Instance);
        }

        /// <summary>
        /// Static and uses no fitting handle: coefficients come straight from the t and f arrays.
        /// </summary>
        public static GaussCoeff LocalMaxValueIdOrigin(double[] t, double[] f)
        {
            return PellaRaAlg.LocalMaxValueIdOrigin(t, f);
        }

        /// <summary>
        /// Returns the same object that was passed in, after its handle and managed arrays have
        /// been updated in place.
        /// </summary>
        public GaussCoeff Solve(GaussCoeff gaussCoeff)
        {
            PellaRaAlg.MgfSolve(this, gaussCoeff);
            return gaussCoeff;
        }

        /// <summary>
        /// Returns a managed copy of the array produced by the call. The handles are not replaced.
        /// </summary>
        public double[] MultiGauss(GaussCoeff gaussCoeff)
        {
            return PellaRaAlg.MgfMultiGauss(this, gaussCoeff);
        }

        /// <summary>
        /// param is shared by ref, so values the call writes to it reach the caller.
        /// </summary>
        public double[] MeltingStimulate(GaussCoeff gaussCoeff, ref SigmoidCoeffParam param)
        {
            return PellaRaAlg.MgfMeltingStimulate(this, gaussCoeff, ref param);
        }

        /// <summary>
        /// param is passed by value, so the caller's struct is left unchanged.
        /// </summary>
        public double[] MeltingStimPeak(GaussCoeff gaussCoeff, SigmoidCoeffParam param)
        {
            return PellaRaAlg.MgfMeltingStimPeak(this, gaussCoeff, param);
        }

        /// <summary>
        /// Returns a new GaussCoeff with its own handle, and the input object stays a separate
        /// object.
        /// </summary>
        public static GaussCoeff CoeffFilter(GaussCoeff gaussCoeff, GaussPeakProperty property)
        {
            return PellaRaAlg.CoeffFilter(gaussCoeff, property);
        }
    }
}
