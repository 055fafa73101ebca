/*
 * Declares the attribute and record classes that describe the scale's fixed-width layout.
 * FieldAttribute gives each string property an order and a width; the parser sorts properties by
 * Order and cuts consecutive slices, so a field's offset is the sum of the widths before it.
 * Register_LY and Register_HV each declare orders 0 to 26 with widths totaling 130 characters, and
 * LineArticle2 reads a 35-character slice of the 38-character LineArticle2 field.
 */
using System;

namespace AlreLix.Services.Dalbebex
{
    public class FieldAttribute : Attribute
    {
        public int Length { get; private set; }

        public int Order { get; private set; }

        /// <summary>
        /// Length defaults to 0, and the parser skips such properties without consuming any width,
        /// so they stay null.
        /// </summary>
        public FieldAttribute(int order, int length = 0)
        {
            this.Order = order;
            this.Length = length;
        }
    }

    /// <summary>
    /// Offsets within the slice are ItemCode 0-5, Weight 6-11, Amount 12-21, Price 22-28,
    /// OperationKind 29 and Undedefined 30-34, so the last three of the 38 characters are not read.
    /// </summary>
    public class LineArticle2
    {
        [Field(3, 10)]
        public string Amount { get; set; }

        [Field(1, 6)]
        public string ItemCode { get; set; }

        [Field(4, 7)]
        public string Price { get; set; }

        [Field(5, 1)]
        public string OperationKind { get; set; }

        [Field(6, 5)]
        public string Undedefined { get; set; }

        [Field(2, 6)]
        public string Weight { get; set; }
    }

    /// <summary>
    /// Summing the widths in Order gives TicketNumber at offsets 7-12, TotalAmount 23-31, ItemCode
    /// 44-49, Weight 50-55, Amount 57-65, Price 66-72 and OperationKind 73.
    /// </summary>
    public class Register_LY
    {
        [Field(0, 2)]
        public string Initializer { get; set; }

        [Field(1, 2)]
        public string Key { get; set; }

        [Field(2, 2)]
        public string Group { get; set; }

        [Field(3, 1)]
        public string Key2 { get; set; }

        [Field(4, 6)]
        public string TicketNumber { get; set; }

        [Field(5, 5)]
        public string ClientKey { get; set; }

        [Field(6, 2)]
        public string NumberOfSection { get; set; }

        [Field(7, 2)]
        public string NumberOfMessage { get; set; }

        [Field(8, 1)]
        public string SignofTotalAmounts { get; set; }

        [Field(9, 9)]
        public string TotalAmount { get; set; }

        [Field(10, 5)]
        public string Seller { get; set; }

        [Field(11, 2)]
        public string PercentTotalDiscount { get; set; }

        [Field(12, 1)]
        public string SignOfRounding { get; set; }

        [Field(13, 2)]
        public string Rounding { get; set; }

        [Field(14, 1)]
        public string CentQuickAnimal2 { get; set; }

        [Field(15, 1)]
        public string CentQuickAnimal1 { get; set; }

        [Field(16, 6)]
        public string ItemCode { get; set; }

        [Field(17, 6)]
        public string Weight { get; set; }

        [Field(18, 1)]
        public string Sign { get; set; }

        [Field(19, 9)]
        public string Amount { get; set; }

        [Field(20, 7)]
        public string Price { get; set; }

        [Field(21, 1)]
        public string OperationKind { get; set; }

        [Field(22, 4)]
        public string VATKind { get; set; }

        [Field(23, 2)]
        public string DiscountPercent { get; set; }

        [Field(24, 2)]
        public string LinkOfTheAnimal1 { get; set; }

        /// <summary>
        /// Characters 82-119, kept as raw text and parsed a second time as LineArticle2.
        /// </summary>
        [Field(25, 38)]
        public string LineArticle2 { get; set; }

        /// <summary>
        /// The final ten characters, 120-129, which are read as the receipt time.
        /// </summary>
        [Field(26, 10)]
        public string DateTimeString { get; set; }

        /// <summary>
        /// Has no Field attribute, so the parser ignores it; ParseRegister fills it only when the
        /// second article has a positive amount.
        /// </summary>
        public LineArticle2 Article2 { get; set; }
    }

    /// <summary>
    /// Same orders and widths as Register_LY, with IMF and DateAndTime in the slots of
    /// NumberOfSection and DateTimeString; the declaration order differs, but the parser sorts by
    /// Order.
    /// </summary>
    public class Register_HV
    {
        [Field(19, 9)]
        public string Amount { get; set; }

        [Field(15, 1)]
        public string CentQuickAnimal1 { get; set; }

        [Field(14, 1)]
        public string CentQuickAnimal2 { get; set; }

        [Field(5, 5)]
        public string ClientKey { get; set; }

        [Field(26, 10)]
        public string DateAndTime { get; set; }

        [Field(23, 2)]
        public string DiscountPercent { get; set; }

        [Field(2, 2)]
        public string Group { get; set; }

        [Field(6, 2)]
        public string IMF { get; set; }

        [Field(0, 2)]
        public string Initializer { get; set; }

        [Field(16, 6)]
        public string ItemCode { get; set; }

        [Field(1, 2)]
        public string Key { get; set; }

        [Field(3, 1)]
        public string Key2 { get; set; }

        [Field(25, 38)]
        public string LineArticle2 { get; set; } //Price, Weight, ItemCode, OperationKind

        [Field(24, 2)]
        public string LinkOfTheAnimal1 { get; set; }

        [Field(7, 2)]
        public string NumberOfMessage { get; set; }

        [Field(21, 1)]
        public string OperationKind { get; set; }

        [Field(11, 2)]
        public string PercentTotalDiscount { get; set; }

        [Field(20, 7)]
        public string Price { get; set; }

        [Field(13, 2)]
        public string Rounding { get; set; }

        [Field(10, 5)]
        public string Seller { get; set; }

        [Field(18, 1)]
        public string Sign { get; set; }

        [Field(12, 1)]
        public string SignOfRounding { get; set; }

        [Field(8, 1)]
        public string SignofTotalAmounts { get; set; }

        [Field(4, 6)]
        public string TicketNumber { get; set; }

        [Field(9, 9)]
        public string TotalAmount { get; set; }

        [Field(22, 4)]
        public string VATKind { get; set; }

        [Field(17, 6)]
        public string Weight { get; set; }
    }

    /// <summary>
    /// Plain holder of four public mutable fields with no logic.
    /// </summary>
    public class ImageQueryResult
    {
        public int KeySwitchNo;

        public int FileId;

        public byte[] FileData;

        public int ItemId;
    }

}
