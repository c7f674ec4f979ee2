/*
 * Lists the court instance levels numbered from one to five, so the default value of zero matches
 * no member.
 */
namespace Gosposhlina.Core.Models
{
    public enum InstanceType
    {
        First = 1,
        Appeal = 2,
        Cassation = 3,
        Supreme = 4,
        Supervision = 5,
    }
}
