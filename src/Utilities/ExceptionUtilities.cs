using System;

namespace PriteDor.Extension.Utilities
{
    /// <summary>
    /// 异常信息转换
    /// </summary>
    class ExceptionUtilities
    {
        /// <summary>
        /// 获取异常信息
        /// </summary>
        /// <param name="ex"></param>
        /// <returns></returns>
        public static string GetExceptionMessageSimple(Exception ex)
        {
            // Produces e.g. "System.IO.IOException: Access denied"; the stack trace and inner
            // exceptions are left out.
            return ex.GetType().FullName + ": " + ex.Message;
        }
    }
}
