// Stand-in for the MKII SDK data classes (MKII.Model): what Mk2Helper and RadingMk2WorkstationManager pass and get back.
namespace MKII.Model
{
    public enum CommandResult
    {
        OK,
        Error
    }

    public class Plu
    {
        public int Code { get; set; }
        public string Name { get; set; }
        public int Price { get; set; }
        public byte Unit { get; set; }
    }

    public class PluGroup
    {
        public int Code { get; set; }
        public string Name { get; set; }
    }

    public class PingResult
    {
        public CommandResult Result { get; set; }
        public int WorkstationNo { get; set; }
    }
}
