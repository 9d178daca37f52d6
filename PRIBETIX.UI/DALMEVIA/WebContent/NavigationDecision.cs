/*
 * Three navigation choices: allow, open externally, or block.
 */
namespace DALMEVIA.WebContent
{
    public enum NavigationDecision
    {
        Allow,
        OpenExternal,
        Block
    }
}
