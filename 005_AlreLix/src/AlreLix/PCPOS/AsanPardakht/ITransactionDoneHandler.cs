/*
 * Callback for a transaction: OnTransactionDone receives its result, and OnFinish receives a
 * closing message.
 */
namespace AlreLix.PCPOS.AsanPardakht
{
    public interface ITransactionDoneHandler
    {
        void OnTransactionDone(TransactionResult result);

        void OnFinish(string message);
    }
}
