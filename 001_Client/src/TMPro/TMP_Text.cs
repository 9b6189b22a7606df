/*
 * Text masking and font style enums.
 */
namespace TMPro
{
    public enum MaskingTypes { MaskOff = 0, MaskHard = 1, MaskSoft = 2 }

    public enum MaskingOffsetMode { Percentage, Pixel }

    /// <summary>
    /// Each value is a distinct bit, but without a [Flags] attribute, ToString on a combination
    /// prints a number.
    /// </summary>
    public enum FontStyles
    {
        Normal = 0x0,
        Bold = 0x01,
        Italic = 0x02,
        Underline = 0x04,
        LowerCase = 0x08,
        UpperCase = 0x10,
        SmallCaps = 0x20,
        Strikethrough = 0x40,
        Superscript = 0x80,
        Subscript = 0x100
    }
}
