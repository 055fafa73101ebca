/*
 * Four-digit function codes as string constants, arranged in request/response pairs in which each
 * response is the request's value plus one, running from 0001 through 0016.
 */
namespace AlreLix.PCPOS.Sadad.Core
{
    internal class FunctionCodeV1
    {
        public const string TransactionReportReq = "0001";
        public const string TransactionReportRes = "0002";

        public const string CardInfoReq = "0003";
        public const string CardInfoRes = "0004";

        public const string PosDeiveInfoReq = "0005";
        public const string PosDeiveInfoRes = "0006";

        public const string FoodBasketReq = "0007";
        public const string FoodBasketRes = "0008";

        public const string FoodSafetyReq = "0009";
        public const string FoodSafetyRes = "0010";

        public const string IbansReq = "0011";
        public const string IbansRes = "0012";


        /// <summary>
        /// The pairs from 0013 onward are the V2 variants.
        /// </summary>
        public const string TransactionReportReqV2 = "0013";
        public const string TransactionReportResV2 = "0014";

        public const string SearchByOrderIdReqV2 = "0015";
        public const string SearchByOrderIdResV2 = "0016";

    }
}
