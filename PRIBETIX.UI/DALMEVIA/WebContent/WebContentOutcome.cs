/*
 * Four web-content endings: closed, load failure, timeout, unavailable.
 */
namespace DALMEVIA.WebContent
{
    public enum WebContentOutcome
    {
        Closed,
        LoadFailed,
        Timeout,
        Unavailable
    }
}
