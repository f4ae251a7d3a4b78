/*
 * Defines two text directions a caller can choose: horizontal or vertical.
 */
namespace BookScannerUtility
{
    public enum TextDirection
    {
        Horizontal,
        Vertical
    }
}
