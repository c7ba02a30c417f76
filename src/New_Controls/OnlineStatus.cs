/*
 * Names four server status values, ending with Automatic.
 */
namespace Drasavex.New_Controls
{
    public enum OnlineStatus
    {
        Online,
        GMOnly,
        Offline,
        Automatic,
    }
}
