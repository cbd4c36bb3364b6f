/*
 * Names two request kinds; having no explicit values, they are numbered 0 and 1.
 */
namespace MyE911.Enums
{
    public enum RequestType
    {
        NETDISCO, CURRENT_LOCATION
    }
}
