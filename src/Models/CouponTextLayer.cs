/*
 * One text or image layer drawn on a coupon screen, placed in the coordinates of the canvas it was
 * designed on (DesignWidth x DesignHeight). Edited by CouponTextLayerEditorForm and
 * CouponVisualEditorForm, stored with its campaign and sent with coupon notices. Plain data; the
 * callers copy it field by field, and a copy equals its source, so the campaign form can find the
 * layer behind a list box row.
 */
namespace ScanReceiver.Models;

public sealed class CouponTextLayer
{
    /// <summary>
    /// "text" or "image"; a blank kind is treated as text.
    /// </summary>
    public string Kind { get; set; } = "text";

    public string Text { get; set; } = string.Empty;

    /// <summary>
    /// Image layers only: bare file name in the coupon asset folder.
    /// </summary>
    public string ImageFileName { get; set; } = string.Empty;

    public int X { get; set; }

    public int Y { get; set; }

    public int Width { get; set; }

    public int Height { get; set; }

    /// <summary>
    /// Size of the canvas the position was designed on; 0 when unknown.
    /// </summary>
    public int DesignWidth { get; set; }

    public int DesignHeight { get; set; }

    /// <summary>
    /// Pixels; 0 or less means the editors' default.
    /// </summary>
    public int FontSize { get; set; }

    /// <summary>
    /// Degrees, clockwise.
    /// </summary>
    public float Rotation { get; set; }

    public int LetterSpacing { get; set; }

    /// <summary>
    /// "#AARRGGBB", or empty for the default colour.
    /// </summary>
    public string Color { get; set; } = string.Empty;

    public bool Bold { get; set; }

    public bool Italic { get; set; }

    public bool Visible { get; set; } = true;

    public override bool Equals(object obj)
    {
        return obj is CouponTextLayer other
            && Kind == other.Kind
            && Text == other.Text
            && ImageFileName == other.ImageFileName
            && X == other.X
            && Y == other.Y
            && Width == other.Width
            && Height == other.Height
            && DesignWidth == other.DesignWidth
            && DesignHeight == other.DesignHeight
            && FontSize == other.FontSize
            && Rotation == other.Rotation
            && LetterSpacing == other.LetterSpacing
            && Color == other.Color
            && Bold == other.Bold
            && Italic == other.Italic
            && Visible == other.Visible;
    }

    public override int GetHashCode()
    {
        return ((Text ?? string.Empty).GetHashCode() * 397) ^ (X * 31 + Y);
    }

    /// <summary>
    /// What a layer list shows: the text, or an image layer's file name.
    /// </summary>
    public override string ToString()
    {
        return string.IsNullOrEmpty(Text) ? ImageFileName ?? string.Empty : Text;
    }
}
