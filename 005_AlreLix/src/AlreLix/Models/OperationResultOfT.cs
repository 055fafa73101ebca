/*
 * Carries a success flag, a message and a payload, typed through OperationResult<T> and untyped
 * through IOperationResult, whose Data boxes the typed value. The factories set Success; a failure
 * can still carry data and otherwise leaves it at default.
 */
namespace AlreLix.Models
{
    public interface IOperationResult
    {
        bool Success { get; }
        string Message { get; }
        object Data { get; }
    }

    public class OperationResult<T> : IOperationResult
    {
        public bool Success { get; set; }

        public string Message { get; set; } = string.Empty;

        public T Data { get; set; }

        /// <summary>
        /// The explicit implementation lets code handle results of any T through the interface.
        /// </summary>
        object IOperationResult.Data => Data;

        public static OperationResult<T> CreateSuccess(T data, string message = "")
            => new OperationResult<T> { Success = true, Data = data, Message = message };

        public static OperationResult<T> CreateFailure(string message, T data = default)
            => new OperationResult<T> { Success = false, Data = data, Message = message };
    }
}
