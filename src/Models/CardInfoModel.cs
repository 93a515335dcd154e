/*
 * Pairs a PaymentToken with a separate Title string.
 */
namespace PelreRel.Models
{
    public class CardInfoModel
    {
        public PaymentToken PaymentToken { get; set; }

        public string Title { get; set; }
    }
}
