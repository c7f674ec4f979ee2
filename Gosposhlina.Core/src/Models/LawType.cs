/*
 * Tells individuals apart from legal entities; Individual is zero, so it is the default value.
 */
namespace Gosposhlina.Core.Models
{
    public enum LawType
    {
        Individual = 0,
        LegalEntity = 1,
    }
}
