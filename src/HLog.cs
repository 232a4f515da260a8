/*
 * Declares HLog as a StoveLogOrder that adds no members of its own.
 */
namespace BetterStoves {
    public class HLog : StoveLogOrder { }
}
