/*
 * Static factories that build OperationResult<T> values; the untyped overloads wrap their data as
 * OperationResult<object>.
 */
namespace AlreLix.Models
{
    // تعریف عمومی برای همه متدهای سرویس
    public static class OperationResult
    {
        // نسخه غیر جنریک
        public static OperationResult<object> Success(string message)
            => OperationResult<object>.CreateSuccess(null, message);

        public static OperationResult<object> Success(object? data, string message = "")
            => OperationResult<object>.CreateSuccess(data, message);

        public static OperationResult<object> Failure(string message)
            => OperationResult<object>.CreateFailure(message, null);

        // نسخه جنریک
        public static OperationResult<T> Success<T>(T data, string message = "")
            => OperationResult<T>.CreateSuccess(data, message);

        /// <summary>
        /// T cannot be inferred from the message alone, so a call without data must name the type,
        /// as in Failure&lt;int&gt;("msg").
        /// </summary>
        public static OperationResult<T> Failure<T>(string message, T? data = default)
            => OperationResult<T>.CreateFailure(message, data);
    }
}
