/*
 * Lists the fee calculation modes, each with an explicit integer value starting at zero.
 */
namespace Gosposhlina.Core.Models
{
    public enum FeeMode
    {
        Ru09092024 = 0,
        Ru01012005_08092024 = 1,
        Ru31121995_31122004 = 2,
    }
}
