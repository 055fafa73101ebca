/*
 * Wraps an API result in an envelope with a success flag, error details, a target URL and an
 * unauthorized flag. Success and __abp default to true, so an object built with only a result
 * reads as a success.
 */
namespace AlreLix.Models
{
    public class AjaxResponse<T>
    {
        public AjaxResponse()
        {
        }

        public AjaxResponse(T result)
        {
            Result = result;
        }

        public bool Success { get; set; } = true;

        public bool __abp { get; set; } = true;

        public T Result { get; set; }

        public AjaxErrorInfo Error { get; set; }

        public string TargetUrl { get; set; }

        public bool UnAuthorizedRequest { get; set; }
    }

    public class AjaxErrorInfo
    {
        public string Message { get; set; }

        public string Details { get; set; }

        public string Code { get; set; }
    }
}
