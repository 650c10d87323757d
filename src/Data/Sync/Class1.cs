/*
 * Declares an empty internal class with no members, fields or behavior.
 */
namespace IxlaVel.Desktop.Data.Sync
{
    internal class Class1
    {
    }
}
