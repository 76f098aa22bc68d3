/*
 * One-member contract: GetYomi takes a source string and returns a string.
 */
namespace MediaIndex
{
    interface IYomi
    {
        string GetYomi(string src);
    }
}
