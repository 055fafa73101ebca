/*
 * Fixed texts for the card reader's error messages. Because they are const, the compiler copies
 * their values into every place that uses them.
 */
namespace Dallerel
{
    internal static class Messages
    {
        internal const string Key_Set_Failed_For_Block_Number = "Key set failed for block number";
        internal const string Wrong_Barcode_Block_Number = "Wrong barcode block number";
        internal const string No_Card_Detected = "No card detected";
        internal const string Barcodes_length = "Barcodes length";
        internal const string Number_Of_Records = "Number of records";
    }
}
