/*
 * A concrete library exception with the four standard constructors, plus a helper that reduces any
 * exception chain to its innermost cause as a LibExceptionBase.
 */
using System;

namespace U.Mobile {
/// <summary>
/// 用户自定义异常.
/// </summary>
[Serializable()]
public class LibException : LibExceptionBase
{
    public LibException() : base() {
    }

    public LibException(string message) : base(message) {
    }

    protected LibException(System.Runtime.Serialization.SerializationInfo info, System.Runtime.Serialization.StreamingContext context)
        : base(info, context) {
    }

    public LibException(string message, System.Exception innerException) : base(message, innerException) {
    }

    /// <summary>
    /// 获取内部最初的异常对象。
    /// </summary>
    /// <param name="ex"></param>
    /// <returns></returns>
    public static Exception GetOriginalInnerException(Exception ex) {
        // Follows InnerException down to the deepest exception. If that exception is not a library
        // exception, it is wrapped in a LibException. The wrapper keeps the outer ex as its inner
        // exception and copies the deepest stack trace into StackTraceEx, so StackTrace points to
        // where the failure began.
        Exception orgEx = ex;
        while (orgEx != null && orgEx.InnerException != null) {
            orgEx = orgEx.InnerException;
        }
        if (!(orgEx is LibExceptionBase)) {
            LibException libEx = new LibException(orgEx.Message, ex);
            libEx.StackTraceEx = orgEx.StackTrace;
            orgEx = libEx;
        }
        return orgEx;
    }
}
}
