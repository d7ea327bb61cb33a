/*
 * Names the two targets an update can apply to: MainProgram or AntiCheat.
 */
namespace R0Installer
{
    public enum UpdateMode
    {
        MainProgram,
        AntiCheat
    }
}
