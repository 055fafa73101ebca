/*
 * Carries a web service reply: accounts, result, description and error code, defaulting to empty,
 * "Not initialized." and -1.
 */
namespace AlreLix.PCPOS.Sadad.Core
{
    public class SadadWebResponse
    {
        public virtual Account[] Output { get; set; } = new Account[0];
        public virtual string Result { get; set; } = "Not initialized.";
        public virtual string Description { get; set; } = "Not initialized.";
        public virtual int ErrorCode { get; set; } = -1;
    }
}
