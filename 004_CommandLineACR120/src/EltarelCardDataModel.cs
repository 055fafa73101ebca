/*
 * A holder for a block number and an error message; both start empty or zero.
 */
namespace Dallerel
{
    public class EltarelCardDataModel
    {
        public EltarelCardDataModel()
        {
            this.EltarelBlockNumber = 0;
            this.ErrorMessage = "";
        }

        public int EltarelBlockNumber { get; set; }
        public string ErrorMessage { get; set; }
    }
}
