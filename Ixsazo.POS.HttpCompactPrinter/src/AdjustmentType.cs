/*
 * Fixed and percentage fees and discounts, each stored as an sbyte.
 */
namespace Ixsazo.POS.HttpCompactPrinter
{
    public enum AdjustmentType : sbyte
    {
        Fee = 0,
        PercentFee = 1,
        Discount = 2,
        PercentDiscount = 3,
    }
}
