/*
 * Holds one scanned image's settings: its path, separate rotation angles for the left and right
 * pages, crop edges and split position as fractions, processed and single-page flags, and text
 * direction.
 */
using System.IO;

namespace BookScannerUtility;

public class PageSettings
{
    public string FilePath { get; set; } = string.Empty;
    public string FileName => Path.GetFileName(FilePath);
    public double LeftPageAngle { get; set; } = 0.0;
    public double RightPageAngle { get; set; } = 0.0;

    // 배율(0.0 ~ 1.0)로 저장하여 해상도와 무관하게 일관되게 처리
    public double CropLeft { get; set; } = 0.05;
    /// <summary>
    /// Defaults trim five percent from every edge.
    /// </summary>
    public double CropRight { get; set; } = 0.95;
    public double CropTop { get; set; } = 0.05;
    public double CropBottom { get; set; } = 0.95;
    public double SplitRatio { get; set; } = 0.5;

    public bool IsProcessed { get; set; } = false;
    public bool IsSinglePage { get; set; } = false;
    
    public TextDirection Direction { get; set; } = TextDirection.Vertical;
}
