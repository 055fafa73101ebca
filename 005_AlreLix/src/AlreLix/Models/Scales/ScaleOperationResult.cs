/*
 * Reports whether a scale operation succeeded, along with the scale's runtime info and a message.
 * The constructor is private, so instances come only from SuccessResult or Failure, and Failure's
 * scale may be null.
 */
namespace AlreLix.Models.Scales
{
    public class ScaleOperationResult
    {
        private ScaleOperationResult(bool success, ScaleRuntimeInfo scale, string message)
        {
            Success = success;
            Scale = scale;
            Message = message;
        }

        public bool Success { get; }

        public ScaleRuntimeInfo Scale { get; }

        public string Message { get; }

        public static ScaleOperationResult SuccessResult(ScaleRuntimeInfo scale, string message = null)
        {
            return new ScaleOperationResult(true, scale, message);
        }

        public static ScaleOperationResult Failure(string message, ScaleRuntimeInfo scale = null)
        {
            return new ScaleOperationResult(false, scale, message);
        }
    }
}
