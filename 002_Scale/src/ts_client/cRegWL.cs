namespace ts_client
{
    /// <summary>
    /// Only holds the currencies enumeration; its numeric values are fixed.
    /// </summary>
    public class cRegWL
    {
        /// <summary>
        /// Moneda de la balanza (cInfoScale.Currency): 0-Euro; 1-USA, 2-Other
        /// </summary>
        public enum currencies { euro = 0, dolar = 1, other = 2 }
    }
}
