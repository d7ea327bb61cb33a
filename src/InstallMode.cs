/*
 * Defines three install choices, Full, ClientOnly and AcOnly, with no logic.
 */
namespace R0Installer
{
    public enum InstallMode
    {
        Full,
        ClientOnly,
        AcOnly
    }
}
