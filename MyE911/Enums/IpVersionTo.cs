/*
 * The members' values equal the IP version numbers, so casting to int gives 4 or 6.
 */
namespace MyE911.Enums
{
    public enum IpVersionTo
    {
        V4 = 4,
        V6 = 6,
    }
}
