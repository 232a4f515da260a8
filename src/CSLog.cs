/*
 * Declares CSLog as a subclass of StoveLogOrder that adds nothing of its own.
 */
namespace BetterStoves
{
    public class CSLog : StoveLogOrder { }
}
