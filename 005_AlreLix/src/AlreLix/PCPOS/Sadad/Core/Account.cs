/*
 * Holds one account row from a POS response: its row number and Iban text, both settable after
 * construction.
 */
namespace AlreLix.PCPOS.Sadad.Core
{
    public class Account
    {
        public string Iban { get; set; }
        public int RowNo { get; set; }

        public Account()
        {

        }
        public Account(int rowNo, string iban)
        {
            this.RowNo = rowNo;
            this.Iban = iban;
        }
    }
}
