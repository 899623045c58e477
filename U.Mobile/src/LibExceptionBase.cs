/*
 * The base exception for the library. It can carry a replacement stack trace string, which its
 * StackTrace property reports in place of the runtime's own trace.
 */
using System;
using System.Runtime.Serialization;

namespace U.Mobile {
/// <summary>
/// 用户自定义异常基类.
/// </summary>
[Serializable()]
public class LibExceptionBase : System.Exception {
    public LibExceptionBase() : base() {
    }

    public LibExceptionBase(string message) : base(message) {
    }

    protected LibExceptionBase(System.Runtime.Serialization.SerializationInfo info, System.Runtime.Serialization.StreamingContext context)
        : base(info, context) {
    }

    public LibExceptionBase(string message, System.Exception innerException) : base(message, innerException) {
    }

    private string exStackTrace;
    /// <summary>
    /// 获取包含调用堆栈上被抛出异常的帧的字符串表示形式。
    /// </summary>
    public override string StackTrace {
        get {
            // A null or empty stored trace falls back to the runtime trace, so only a non-empty
            // StackTraceEx overrides it.
            if (String.IsNullOrEmpty(this.exStackTrace))
                return base.StackTrace;
            else
                return this.exStackTrace;
        }
    }

    /// <summary>
    /// 供序列化对象时在程序集内部使用。
    /// </summary>
    internal string StackTraceEx {
        get {
            return this.exStackTrace;
        }
        set {
            // Set by GetOriginalInnerException when it wraps a non-library exception.
            this.exStackTrace = value;
        }
    }
}
}
