namespace PRIBETIX.Domain.Utils;

public static class FormDataBuilder
{
    /// <summary>
    /// The text fields of a support request: the attachments it carries.
    /// </summary>
    public static Dictionary<string, string> BuildSupportFormData(Dictionary<string, byte[]> attachments) => new()
    {
        { "files", string.Join(",", attachments.Keys) }
    };
}
