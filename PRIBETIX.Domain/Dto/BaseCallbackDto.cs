/*
 * Base for callback payloads; derived scan and update callbacks inherit its Type string.
 */
namespace PRIBETIX.Domain.Dto;

public class BaseCallbackDto
{
    public string Type { get; set; }
}
