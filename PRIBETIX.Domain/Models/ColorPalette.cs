/*
 * Holds a UI color scheme as strings: form, tab background, borders, button variants, text and
 * detection form colors.
 */
namespace PRIBETIX.Domain.Models;

public class ColorPalette
{
    public string FormColor { get; set; }
    public string TabBackColor { get; set; }
    public string BorderColor { get; set; }
    public string LightBorderColor { get; set; }

    public string DefaultButtonColor { get; set; }
    public string DarkButtonColor { get; set; }
    public string LightButtonColor { get; set; }
    public string TextColor { get; set; }
    public string DetectionFormColor { get; set; }
}
