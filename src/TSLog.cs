/*
 * Declares an empty subclass of StoveLogOrder that adds nothing to what it inherits.
 */
namespace BetterStoves
{
    public class TSLog : StoveLogOrder { }
}
