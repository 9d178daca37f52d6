namespace PRIBETIX.Domain.Rebrands
{
    /// <summary>
    /// The partners whose brand resources ship with the program, by partner id.
    /// </summary>
    public enum PartnerList
    {
        LorreNex = 2
    }
}
