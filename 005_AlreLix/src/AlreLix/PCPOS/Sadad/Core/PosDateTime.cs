/*
 * Pairs a date and a time as unparsed strings; the empty constructor leaves both null.
 */
namespace AlreLix.PCPOS.Sadad.Core
{
    public class PosDateTime
    {
        public PosDateTime()
        {

        }
        public PosDateTime(string date,string time)
        {
            Date = date;
            Time = time;
        }
        public string Date { get; set; }
        public string Time { get; set; }
    }
}
