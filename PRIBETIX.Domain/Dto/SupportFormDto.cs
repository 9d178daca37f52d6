/*
 * Holds what a user enters in the support form, with the attachment given as a string.
 */
namespace PRIBETIX.Domain.Dto;

public class SupportFormDto
{
    public string Email { get; set; }
    public string Name { get; set; }
    public string Phone { get; set; }
    public string Attachment { get; set; }
    public string Message { get; set; }
}
