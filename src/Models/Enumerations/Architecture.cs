/*
 * Processor architectures that a Download can ask a package for.
 */
namespace DaltaDor.Models.Enumerations
{
    public enum Architecture
    {
        x86,
        x64
    }
}
