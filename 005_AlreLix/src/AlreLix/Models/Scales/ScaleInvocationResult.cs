/*
 * Reports the outcome of invoking an operation on a scale, with an optional return value and named
 * outputs. The constructor is private, so instances come only from the two factories.
 * SuccessResult sets Success to true, and Failure sets it to false and always leaves ReturnValue
 * and Outputs null.
 */
using System.Collections.Generic;

namespace AlreLix.Models.Scales
{
    public class ScaleInvocationResult
    {
        private ScaleInvocationResult(bool success, ScaleRuntimeInfo scale, string message, object returnValue, IReadOnlyDictionary<string, object> outputs)
        {
            Success = success;
            Scale = scale;
            Message = message;
            ReturnValue = returnValue;
            Outputs = outputs;
        }

        public bool Success { get; }

        public ScaleRuntimeInfo Scale { get; }

        public string Message { get; }

        public object ReturnValue { get; }

        public IReadOnlyDictionary<string, object> Outputs { get; }

        /// <summary>
        /// Every argument except the scale is optional, so a bare success has a null message,
        /// return value and outputs.
        /// </summary>
        public static ScaleInvocationResult SuccessResult(ScaleRuntimeInfo scale, string message = null, object returnValue = null, IReadOnlyDictionary<string, object> outputs = null)
        {
            return new ScaleInvocationResult(true, scale, message, returnValue, outputs);
        }

        public static ScaleInvocationResult Failure(string message, ScaleRuntimeInfo scale = null)
        {
            return new ScaleInvocationResult(false, scale, message, null, null);
        }
    }
}
