using System.Runtime.InteropServices;

namespace AlroFen
{
    /// <summary>
    /// Marshalled by reference, so the five doubles must stay in this order to match the native
    /// layout.
    /// </summary>
    [StructLayout(LayoutKind.Sequential)]
    public struct GaussPeakProperty
    {
        /// <summary>
        /// 最小峰高
        /// </summary>
        public double MinPeakHeight;


        /// <summary>
        /// 最大峰宽
        /// </summary>
        public double MaxPeakWidth;

        /// <summary>
        /// 最小峰宽
        /// </summary>
        public double MinPeakWidth;

        /// <summary>
        /// 最小峰距
        /// </summary>
        public double MinDistanceBetweenPeak;

        /// <summary>
        /// 峰宽误差范围
        /// </summary>
        public double PeakQuality;
    }

    /// <summary>
    /// 三个参数分别表示
    /// # N:baseline;
    /// # Cm:Tm[in Celsius];
    /// # beta:小数,斜率;
    /// </summary>
    [StructLayout(LayoutKind.Sequential)]
    public struct SigmoidCoeffParam
    {
        /// <summary>
        /// Sequential layout means the field order N, Cm, beta is part of the native contract.
        /// </summary>
        public double N;
        public double Cm;
        public double beta;
    }
    /// <summary>
    /// The underlying type is int to match the native return type. Any value other than Success is
    /// a failure.
    /// </summary>
    public enum ErrorCode : int
    {
        Success = 0,
        InvalidArgument = 10,
        OutOfRange = 20,
        Unknow = 100
    }


    /// <summary>
    /// Filled in by CalcStandardAlg through a ref parameter, so the fields must stay in native
    /// order.
    /// </summary>
    [StructLayout(LayoutKind.Sequential)]
    public struct StdResult
    {
        /// <summary>
        /// 斜率
        /// </summary>
        public double Slope; // output, 

        /// <summary>
        /// 截距
        /// </summary>
        public double Intercept; // output,

        /// <summary>
        /// 实际错误：校准物Ct值和标准曲线测算值的平均误差
        /// </summary>
        public double Error;

        /// <summary>
        /// 标准曲线
        /// </summary>
        public double Coefficient;
    }

    /// <summary>
    /// 定性结果
    /// </summary>
    [StructLayout(LayoutKind.Sequential)]
    public struct RqResult
    {
        /// <summary>
        /// Filled in by CalcRqAlg. The seven doubles must match the native struct in order and
        /// count.
        /// </summary>
        public double Mean;
        public double SD;
        public double SE;
        public double RQ;
        public double RqMin;
        public double RqMax;
        public double DeltaDeltaCt;


    }

}
