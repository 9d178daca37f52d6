/*
 * Describes a message box to show: its MessageType, caption, message with separate parameters, an
 * optional link and navigation target, a button set name, and persist and large-size flags.
 */
using PRIBETIX.Domain.Enums;

namespace PRIBETIX.Domain.Dto;

public class MessageBoxDto
{
    public MessageType Type { get; set; }
    public string Caption { get; set; }
    public string Message { get; set; }
    public string[] MessageParams { get; set; }
    public string Link { get; set; }
    public string Navigation { get; set; }
    public string ButtonSet { get; set; }
    public bool Persist { get; set; }
    public bool IsLarge { get; set; }
}
