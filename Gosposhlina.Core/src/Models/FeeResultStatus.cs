/*
 * Lists the possible outcomes of a fee result; Success is zero, so it is the default value.
 */
namespace Gosposhlina.Core.Models
{
    public enum FeeResultStatus
    {
        Success = 0,
        InvalidInput = 1,
        NotApplicable = 2,
    }
}
