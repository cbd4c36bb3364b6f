/*
 * Data holder for a single optional normalized address string.
 */
namespace MyE911.Models
{
    public class AddressResponseTo
    {
        public string? NormalizedAddress { get; set; }
    }
}
