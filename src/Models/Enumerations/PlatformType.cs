/*
 * Package platforms; the member name goes as is into API paths.
 */
namespace DaltaDor.Models.Enumerations
{
    public enum PlatformType
    {
        win
    }
}
