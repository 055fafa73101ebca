/*
 * Describes one card reader found by discovery and gives it value equality over all seven string
 * properties, so duplicate devices can be detected.
 */
using System;

namespace AlreLix.PCPOS.Sadad.Core
{
    public class PosDevice : EventArgs, IEquatable<PosDevice>
    {
        private string merchantName;
        public string Header { get; set; }
        /// <summary>
        /// The name is normalized both when stored and when read, so a null name reads as an empty
        /// string.
        /// </summary>
        public string MerchantName
        {
            get => NormalizeString(merchantName);
            set => merchantName = NormalizeString(value);

        }
        public string IpAddress { get; set; }
        public string Port { get; set; }
        public string TerminalId { get; set; }
        public string MerchantId { get; set; }
        public string BrandModel { get; set; }
        /// <summary>
        /// Compares every property with ordinal string equality; MerchantName is compared in its
        /// normalized form.
        /// </summary>
        public bool Equals(PosDevice other)
        {
            return
                Header == other.Header &&
                MerchantName == other.MerchantName &&
                IpAddress == other.IpAddress &&
                Port == other.Port &&
                TerminalId == other.TerminalId &&
                MerchantId == other.MerchantId &&
                BrandModel == other.BrandModel;
        }
        public override int GetHashCode()
        {
            int hashheader = Header == null ? 0 : Header.GetHashCode();
            int hashMerchantName = MerchantName == null ? 0 : MerchantName.GetHashCode();
            int hashIpAddress = IpAddress == null ? 0 : IpAddress.GetHashCode();
            int hashPort = Port == null ? 0 : Port.GetHashCode();
            int hashTerminalId = TerminalId == null ? 0 : TerminalId.GetHashCode();
            int hashMerchantId = MerchantId == null ? 0 : MerchantId.GetHashCode();
            int hashBrandModel = BrandModel == null ? 0 : BrandModel.GetHashCode();

            // XOR of the hashes of the properties, with null counted as 0, so devices that are
            // equal get equal hashes.
            return hashheader ^ hashMerchantName ^ hashIpAddress ^ hashPort ^ hashTerminalId ^ hashMerchantId ^ hashBrandModel;
        }

        /// <summary>
        /// Replaces only the first of the listed marker sequences that is found with a space-padded
        /// quote, apostrophe, hyphen or exclamation mark; any other marker kinds in the same string
        /// are left unchanged.
        /// </summary>
        private string NormalizeString(string pInput)
        {
            if (string.IsNullOrEmpty(pInput))
                return string.Empty;
            if (pInput.Contains(" 2\u001Fه"))
                return pInput.Replace(" 2\u001Fه", " \" ");
            if (pInput.Contains(" 7\u001Fه"))
                return pInput.Replace(" 7\u001Fه", " ' ");
            if (pInput.Contains(" =\u001Fه"))
                return pInput.Replace(" =\u001Fه", " - ");
            if (pInput.Contains(" 1\u001Fه"))
                return pInput.Replace(" 1\u001Fه", " ! ");
            return pInput;
        }
    }
}
