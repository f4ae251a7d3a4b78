/*
 * Defines three output modes a caller can choose: color, grayscale or binarized.
 */
namespace BookScannerUtility
{
    public enum OutputMode
    {
        Color,
        Grayscale,
        Binarize
    }
}
