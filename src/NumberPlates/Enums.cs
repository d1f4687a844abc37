/*
 * Defines MatchMode, a nested enum with IsInList and NotInList values.
 */
namespace NumberPlates
{
    class Enums
    {
        public enum MatchMode
        {
            IsInList,
            NotInList
        }
    }
}
