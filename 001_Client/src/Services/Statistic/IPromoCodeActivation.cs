/*
 * Promo code activation stats: entry start, the result with code and status, or a cancel.
 */
namespace Services.Statistic
{
    public interface IPromoCodeActivation
    {
        void BeginEnterPromocodeActivation();
        void EndPromocodeActivation(string promoCode, bool status);
        void CancelPromocodeActivation();
    }
}
