/*
 * A WPF window for preparing book scans: the user opens a folder of images, adjusts each page's
 * crop box, split position and skew angles on a preview canvas, and exports the result as a PDF.
 * The list of PageSettings is both the window's data and the list box's source, so a list box
 * index is always an index into _pages. Selecting an item calls LoadPage, which decodes the image
 * into _currentMat and redraws the markup. Crop edges and the split are stored as fractions from 0
 * to 1 of the canvas size. The mouse handlers convert pointer positions into those fractions. Auto
 * deskew and export crop, split and rotate through ImageProcessor, and export then passes
 * temporary JPEGs to PdfGenerator.
 */
using Microsoft.Win32;
using OpenCvSharp;
using OpenCvSharp.WpfExtensions;
using System;
using System.Collections.Generic;
using System.Globalization;
using System.IO;
using System.Linq;
using System.Threading.Tasks;
using System.Windows;
using System.Windows.Controls;
using System.Windows.Input;
using System.Windows.Media;
using System.Windows.Shapes;
using Path = System.IO.Path;

namespace BookScannerUtility;

public partial class MainWindow : System.Windows.Window
{
    /// <summary>
    /// Rebuilt whenever a folder is opened, so settings from the previous folder are discarded;
    /// keyboard navigation and SaveAndNext_Click index into it using the list box's SelectedIndex.
    /// </summary>
    private List<PageSettings> _pages = new();
    /// <summary>
    /// Null until the first selection, and most handlers do nothing while it is null.
    /// </summary>
    private PageSettings? _currentPage;
    /// <summary>
    /// Decoded image of the current page, owned by this window and disposed when another page
    /// loads; it stays null if the page's file no longer exists.
    /// </summary>
    private Mat? _currentMat;

    /// <summary>
    /// Records what the pointer grabbed on mouse down, so that mouse moves know which setting to
    /// change until mouse up.
    /// </summary>
    private enum DragTarget { None, CropLeft, CropRight, CropTop, CropBottom, SplitLine }
    private DragTarget _activeDrag = DragTarget.None;
    /// <summary>
    /// Distance in canvas units within which a click grabs a crop edge or the split line.
    /// </summary>
    private const double DragThreshold = 10.0;

    public MainWindow()
    {
        InitializeComponent();
        // Gives the window keyboard focus so the shortcut keys in Window_PreviewKeyDown reach it
        // without a click first.
        Loaded += (s, e) => Focus();
    }

    private void OpenFolder_Click(object sender, RoutedEventArgs e)
    {
        var dialog = new OpenFolderDialog();
        if (dialog.ShowDialog() == true)
        {
            string folderPath = dialog.FolderName;
            string[] allowedExtensions = new[] { ".jpg", ".jpeg", ".png", ".bmp", ".webp", ".tif", ".tiff" };
            
            // GetFiles lists only the top folder; the extension is lower-cased first, so
            // "PAGE.JPG" also matches.
            var filePaths = Directory.GetFiles(folderPath, "*.*")
                .Where(s => allowedExtensions.Contains(Path.GetExtension(s).ToLower()))
                .OrderBy(f => f)
                .ToList();

            _pages = filePaths.Select(f => new PageSettings { FilePath = f }).ToList();
            FileListBox.ItemsSource = _pages;
            if (_pages.Count > 0)
            {
                // Setting the index raises SelectionChanged, which loads the first page.
                FileListBox.SelectedIndex = 0;
            }
        }
    }

    private void FileListBox_SelectionChanged(object sender, SelectionChangedEventArgs e)
    {
        // SelectedItem is null when the selection is cleared, for example when ItemsSource is
        // replaced, and the pattern test skips that case.
        if (FileListBox.SelectedItem is PageSettings page)
        {
            LoadPage(page);
        }
    }

    private void LoadPage(PageSettings page)
    {
        // _currentPage must be assigned before the checkbox and combo are set below, because their
        // change handlers write their values back into _currentPage; assigning it later would
        // overwrite the previous page's settings.
        _currentPage = page;
        _currentMat?.Dispose();
        _currentMat = null;
        // If the file is missing, the previous page's controls and preview stay on screen while
        // _currentPage already points to the new page.
        if (File.Exists(page.FilePath))
        {
            _currentMat = Cv2.ImRead(page.FilePath, ImreadModes.Color);
            CheckSinglePage.IsChecked = page.IsSinglePage;
            DirectionCombo.SelectedIndex = page.Direction == TextDirection.Vertical ? 1 : 0;
            UpdatePreviewMarkup();
            UpdateAngleLabel();
        }
    }

    /// <summary>
    /// Positions are computed from the canvas's Width and Height rather than the image's pixel
    /// size, since crop values are fractions. For example, CropLeft 0.1 on an 800-wide canvas puts
    /// the left edge at x = 80.
    /// </summary>
    private void UpdatePreviewMarkup()
    {
        if (_currentPage == null || _currentMat == null) return;

        PreviewImage.Source = _currentMat.ToBitmapSource();

        double cW = PreviewCanvas.Width;
        double cH = PreviewCanvas.Height;

        double x1 = _currentPage.CropLeft * cW;
        double x2 = _currentPage.CropRight * cW;
        double y1 = _currentPage.CropTop * cH;
        double y2 = _currentPage.CropBottom * cH;

        Canvas.SetLeft(CropRect, x1);
        Canvas.SetTop(CropRect, y1);
        CropRect.Width = x2 - x1;
        CropRect.Height = y2 - y1;

        if (_currentPage.IsSinglePage)
        {
            SplitLine.Visibility = Visibility.Collapsed;
            RightGuideLine1.Visibility = Visibility.Collapsed;
            RightGuideLine2.Visibility = Visibility.Collapsed;
            RightGuideLine3.Visibility = Visibility.Collapsed;
            RightAngleGroup.Visibility = Visibility.Collapsed;

            // In single-page mode there are three guide lines at 25%, 50% and 75% of the crop
            // height, inset 20 units from each side and rotated by LeftPageAngle about the crop's
            // horizontal centre. This lets the user compare them against the text lines.
            double cH_crop = y2 - y1;
            double cX = x1 + (x2 - x1) / 2.0;
            double[] ratios = new double[] { 0.25, 0.5, 0.75 };
            Line[] leftLines = new[] { LeftGuideLine1, LeftGuideLine2, LeftGuideLine3 };

            for (int i = 0; i < 3; i++)
            {
                double ly = y1 + cH_crop * ratios[i];
                leftLines[i].X1 = x1 + 20;
                leftLines[i].X2 = x2 - 20;
                leftLines[i].Y1 = ly; leftLines[i].Y2 = ly;
                leftLines[i].RenderTransform = new RotateTransform(_currentPage.LeftPageAngle, cX, ly);
            }
        }
        else
        {
            SplitLine.Visibility = Visibility.Visible;
            RightGuideLine1.Visibility = Visibility.Visible;
            RightGuideLine2.Visibility = Visibility.Visible;
            RightGuideLine3.Visibility = Visibility.Visible;
            RightAngleGroup.Visibility = Visibility.Visible;

            // The split sits at a fraction of the crop width, not of the canvas width; with x1 =
            // 80, x2 = 720 and SplitRatio 0.5 it lands at 400.
            double sx = x1 + (x2 - x1) * _currentPage.SplitRatio;
            SplitLine.X1 = sx; SplitLine.Y1 = y1;
            SplitLine.X2 = sx; SplitLine.Y2 = y2;

            double cH_crop = y2 - y1;
            // Each half's guides rotate about the middle of that half, so the left and right
            // angles can be judged separately.
            double leftCenterX = x1 + (sx - x1) / 2.0;
            double rightCenterX = sx + (x2 - sx) / 2.0;

            double[] ratios = new double[] { 0.25, 0.5, 0.75 };
            Line[] leftLines = new[] { LeftGuideLine1, LeftGuideLine2, LeftGuideLine3 };
            Line[] rightLines = new[] { RightGuideLine1, RightGuideLine2, RightGuideLine3 };

            for (int i = 0; i < 3; i++)
            {
                double ly = y1 + cH_crop * ratios[i];
                
                leftLines[i].X1 = x1 + 20;
                leftLines[i].X2 = sx - 20;
                leftLines[i].Y1 = ly; leftLines[i].Y2 = ly;
                leftLines[i].RenderTransform = new RotateTransform(_currentPage.LeftPageAngle, leftCenterX, ly);

                rightLines[i].X1 = sx + 20;
                rightLines[i].X2 = x2 - 20;
                rightLines[i].Y1 = ly; rightLines[i].Y2 = ly;
                rightLines[i].RenderTransform = new RotateTransform(_currentPage.RightPageAngle, rightCenterX, ly);
            }
        }

        var outerGeometry = new RectangleGeometry(new System.Windows.Rect(0, 0, cW, cH));
        var cropGeometry = new RectangleGeometry(new System.Windows.Rect(x1, y1, x2 - x1, y2 - y1));
        // With EvenOdd, the area inside the crop is covered by both rectangles and left unfilled,
        // so the overlay shades only the area outside the crop.
        var combined = new GeometryGroup { FillRule = FillRule.EvenOdd };
        combined.Children.Add(outerGeometry);
        combined.Children.Add(cropGeometry);
        OverlayPath.Data = combined;
    }

    private void UpdateAngleLabel()
    {
        if (_currentPage == null) return;
        // In single-page mode the one page uses LeftPageAngle. The right label is still written
        // but stays hidden with RightAngleGroup.
        LeftAngleText.Text = _currentPage.IsSinglePage 
            ? $"単一ページ角度: {_currentPage.LeftPageAngle:F1}°" 
            : $"左ページ角度: {_currentPage.LeftPageAngle:F1}°";
        RightAngleText.Text = $"右ページ角度: {_currentPage.RightPageAngle:F1}°";
    }

    /// <summary>
    /// This is the preview (tunnelling) event, so it runs before a focused control such as the list
    /// box acts on arrows or Space. Angles change in 0.1° steps without limit, and the label rounds
    /// them to one decimal place.
    /// </summary>
    private void Window_PreviewKeyDown(object sender, KeyEventArgs e)
    {
        if (_currentPage == null) return;
        switch (e.Key)
        {
            case Key.Space: SaveAndNext_Click(sender, e); e.Handled = true; break;
            // Changing SelectedIndex raises SelectionChanged, which loads the neighbouring page.
            case Key.Left: if (FileListBox.SelectedIndex > 0) FileListBox.SelectedIndex--; e.Handled = true; break;
            case Key.Right: if (FileListBox.SelectedIndex < _pages.Count - 1) FileListBox.SelectedIndex++; e.Handled = true; break;
            case Key.A:
                // A and D turn the right page, so they are ignored in single-page mode; Q and E
                // always turn the left or single page.
                if (!_currentPage.IsSinglePage) { _currentPage.RightPageAngle -= 0.1; UpdateAngleLabel(); UpdatePreviewMarkup(); }
                e.Handled = true; break;
            case Key.D:
                if (!_currentPage.IsSinglePage) { _currentPage.RightPageAngle += 0.1; UpdateAngleLabel(); UpdatePreviewMarkup(); }
                e.Handled = true; break;
            case Key.Q:
                _currentPage.LeftPageAngle -= 0.1; UpdateAngleLabel(); UpdatePreviewMarkup();
                e.Handled = true; break;
            case Key.E:
                _currentPage.LeftPageAngle += 0.1; UpdateAngleLabel(); UpdatePreviewMarkup();
                e.Handled = true; break;
        }
    }

    private void CheckSinglePage_Changed(object sender, RoutedEventArgs e)
    {
        if (_currentPage == null) return;
        // IsChecked is nullable, and only true counts as single page.
        _currentPage.IsSinglePage = CheckSinglePage.IsChecked == true;
        UpdatePreviewMarkup();
        UpdateAngleLabel();
    }

    private void DirectionCombo_SelectionChanged(object sender, SelectionChangedEventArgs e)
    {
        if (_currentPage == null) return;
        // Only index 1 means vertical; any other index, including -1 for no selection, gives
        // horizontal.
        _currentPage.Direction = DirectionCombo.SelectedIndex == 1 ? TextDirection.Vertical : TextDirection.Horizontal;
    }

    /// <summary>
    /// Hit tests run in a fixed order: the split line first (only for spreads and only within the
    /// crop's vertical span), then the left, right, top and bottom edges. Each edge test checks
    /// only one coordinate, so a click at x = 85 with the left edge at 80 grabs CropLeft at any
    /// height.
    /// </summary>
    private void Canvas_MouseDown(object sender, MouseButtonEventArgs e)
    {
        if (_currentPage == null) return;
        var pos = e.GetPosition(PreviewCanvas);
        double cW = PreviewCanvas.Width;
        double cH = PreviewCanvas.Height;

        double x1 = _currentPage.CropLeft * cW, x2 = _currentPage.CropRight * cW;
        double y1 = _currentPage.CropTop * cH, y2 = _currentPage.CropBottom * cH;
        double splitX = x1 + (x2 - x1) * _currentPage.SplitRatio;

        if (!_currentPage.IsSinglePage && Math.Abs(pos.X - splitX) < DragThreshold && pos.Y > y1 && pos.Y < y2)
            _activeDrag = DragTarget.SplitLine;
        else if (Math.Abs(pos.X - x1) < DragThreshold)
            _activeDrag = DragTarget.CropLeft;
        else if (Math.Abs(pos.X - x2) < DragThreshold)
            _activeDrag = DragTarget.CropRight;
        else if (Math.Abs(pos.Y - y1) < DragThreshold)
            _activeDrag = DragTarget.CropTop;
        else if (Math.Abs(pos.Y - y2) < DragThreshold)
            _activeDrag = DragTarget.CropBottom;

        // Capturing keeps MouseMove and MouseUp arriving on the canvas even if the pointer leaves
        // it during a drag.
        if (_activeDrag != DragTarget.None) PreviewCanvas.CaptureMouse();
    }

    private void Canvas_MouseMove(object sender, MouseEventArgs e)
    {
        if (_currentPage == null || _activeDrag == DragTarget.None) return;
        var pos = e.GetPosition(PreviewCanvas);
        double cW = PreviewCanvas.Width, cH = PreviewCanvas.Height;
        // Clamping stops a drag past the canvas border at 0 or 1.
        double xPct = Math.Clamp(pos.X / cW, 0.0, 1.0);
        double yPct = Math.Clamp(pos.Y / cH, 0.0, 1.0);

        switch (_activeDrag)
        {
            // An edge moves only while it stays on its own side of the opposite edge, which keeps
            // CropLeft < CropRight and CropTop < CropBottom; a move that would cross is ignored,
            // not clamped.
            case DragTarget.CropLeft: if (xPct < _currentPage.CropRight) _currentPage.CropLeft = xPct; break;
            case DragTarget.CropRight: if (xPct > _currentPage.CropLeft) _currentPage.CropRight = xPct; break;
            case DragTarget.CropTop: if (yPct < _currentPage.CropBottom) _currentPage.CropTop = yPct; break;
            case DragTarget.CropBottom: if (yPct > _currentPage.CropTop) _currentPage.CropBottom = yPct; break;
            case DragTarget.SplitLine:
                double cropW = _currentPage.CropRight - _currentPage.CropLeft;
                if (cropW > 0)
                {
                    double xInRect = xPct - _currentPage.CropLeft;
                    // The pointer is converted into a ratio within the crop width: with CropLeft
                    // 0.1, CropRight 0.9 and xPct 0.5, this gives 0.4 / 0.8 = 0.5. It is kept
                    // between 0.01 and 0.99 so neither half is empty.
                    _currentPage.SplitRatio = Math.Clamp(xInRect / cropW, 0.01, 0.99);
                }
                break;
        }
        UpdatePreviewMarkup();
    }

    private void Canvas_MouseUp(object sender, MouseButtonEventArgs e)
    {
        // Runs on every mouse up, whether or not a drag started.
        _activeDrag = DragTarget.None;
        PreviewCanvas.ReleaseMouseCapture();
    }

    private void RotateLeftPage_Click(object sender, RoutedEventArgs e)
    {
        if (_currentPage == null || sender is not Button btn) return;
        // The step comes from the button's CommandParameter and is parsed with the invariant
        // culture, so a dot decimal separator reads the same under any system locale.
        double delta = double.Parse(btn.CommandParameter.ToString() ?? "0", CultureInfo.InvariantCulture);
        _currentPage.LeftPageAngle += delta;
        UpdateAngleLabel(); UpdatePreviewMarkup();
    }

    private void RotateRightPage_Click(object sender, RoutedEventArgs e)
    {
        if (_currentPage == null || sender is not Button btn) return;
        double delta = double.Parse(btn.CommandParameter.ToString() ?? "0", CultureInfo.InvariantCulture);
        _currentPage.RightPageAngle += delta;
        UpdateAngleLabel(); UpdatePreviewMarkup();
    }

    /// <summary>
    /// Works on the image already in memory, on the UI thread, and overwrites any angles set by
    /// hand; for spreads each half of the cropped image is measured separately.
    /// </summary>
    private void AutoDeskew_Click(object sender, RoutedEventArgs e)
    {
        if (_currentPage == null || _currentMat == null) return;
        using var cropped = ImageProcessor.CropImage(_currentMat, _currentPage.CropLeft, _currentPage.CropTop, _currentPage.CropRight, _currentPage.CropBottom);
        if (_currentPage.IsSinglePage)
            _currentPage.LeftPageAngle = ImageProcessor.DetectSkewAngleEnhanced(cropped, _currentPage.Direction);
        else
        {
            var (leftMat, rightMat) = ImageProcessor.SplitImage(cropped, _currentPage.SplitRatio);
            _currentPage.LeftPageAngle = ImageProcessor.DetectSkewAngleEnhanced(leftMat, _currentPage.Direction);
            _currentPage.RightPageAngle = ImageProcessor.DetectSkewAngleEnhanced(rightMat, _currentPage.Direction);
            leftMat.Dispose(); rightMat.Dispose();
        }
        UpdateAngleLabel(); UpdatePreviewMarkup();
    }

    /// <summary>
    /// Pages are processed one at a time on the thread pool, and each task is awaited before the
    /// next starts. The window is disabled meanwhile so no page settings change while a background
    /// task reads them. Each image is read again from disk rather than taken from _currentMat.
    /// </summary>
    private async void BatchAutoDeskew_Click(object sender, RoutedEventArgs e)
    {
        if (_pages.Count == 0) return;
        if (MessageBox.Show("すべてのページの傾きを自動検出して補正しますか？\n（現在登録されている傾きは上書きされます）", "一括処理の確認", MessageBoxButton.YesNo, MessageBoxImage.Question) != MessageBoxResult.Yes) return;

        IsEnabled = false; 
        BatchProgressBar.Visibility = Visibility.Visible;
        BatchProgressBar.Minimum = 0;
        BatchProgressBar.Maximum = _pages.Count;
        BatchProgressBar.Value = 0;

        try
        {
            for (int i = 0; i < _pages.Count; i++)
            {
                var page = _pages[i];
                // The bar is advanced before the page is processed, so it shows the page now being
                // worked on.
                BatchProgressBar.Value = i + 1;
                
                await Task.Run(() =>
                {
                    // Missing files are skipped without changing their angles.
                    if (!File.Exists(page.FilePath)) return;
                    using var srcMat = Cv2.ImRead(page.FilePath, ImreadModes.Color);
                    using var cropped = ImageProcessor.CropImage(srcMat, page.CropLeft, page.CropTop, page.CropRight, page.CropBottom);

                    if (page.IsSinglePage)
                    {
                        page.LeftPageAngle = ImageProcessor.DetectSkewAngleEnhanced(cropped, page.Direction);
                    }
                    else
                    {
                        var (leftMat, rightMat) = ImageProcessor.SplitImage(cropped, page.SplitRatio);
                        page.LeftPageAngle = ImageProcessor.DetectSkewAngleEnhanced(leftMat, page.Direction);
                        page.RightPageAngle = ImageProcessor.DetectSkewAngleEnhanced(rightMat, page.Direction);
                        leftMat.Dispose(); rightMat.Dispose();
                    }
                });
            }

            // The current page is also in _pages, so its labels and guides are refreshed to show
            // the new angles.
            if (_currentPage != null)
            {
                UpdateAngleLabel();
                UpdatePreviewMarkup();
            }
            MessageBox.Show("全ページの一括自動補正が完了しました。", "完了");
        }
        catch (Exception ex)
        {
            // An exception from a task surfaces at the await and ends the loop; pages already done
            // keep their new angles.
            MessageBox.Show("一括処理中にエラーが発生しました:\n" + ex.Message, "エラー");
        }
        finally
        {
            // Runs even after an error, so the window never stays disabled.
            IsEnabled = true; BatchProgressBar.Visibility = Visibility.Collapsed;
            Focus();
        }
    }

    /// <summary>
    /// Copies the crop box, split, single-page flag and direction to every page, including the
    /// current one, but not the skew angles or IsProcessed.
    /// </summary>
    private void ApplyCropToAll_Click(object sender, RoutedEventArgs e)
    {
        if (_currentPage == null || _pages.Count == 0) return;
        if (MessageBox.Show("現在のページの「切り抜き枠」「分割位置」「単一/見開き設定」「文字方向」をすべてのページに適用しますか？", "確認", MessageBoxButton.YesNo, MessageBoxImage.Question) == MessageBoxResult.Yes)
        {
            foreach (var p in _pages)
            {
                p.CropLeft = _currentPage.CropLeft; p.CropRight = _currentPage.CropRight;
                p.CropTop = _currentPage.CropTop; p.CropBottom = _currentPage.CropBottom;
                p.SplitRatio = _currentPage.SplitRatio; p.IsSinglePage = _currentPage.IsSinglePage;
                p.Direction = _currentPage.Direction;
            }
            MessageBox.Show("設定を全ページに適用しました。", "完了");
        }
    }

    private void SaveAndNext_Click(object sender, RoutedEventArgs e)
    {
        if (_currentPage == null) return;
        // Only this flag is set here; nothing is written to disk.
        _currentPage.IsProcessed = true;
        int nextIndex = FileListBox.SelectedIndex + 1;
        if (nextIndex < _pages.Count)
        {
            // Only the layout is carried forward to the next page, overwriting its own values; its
            // angles stay as they were. The copy happens before the selection changes so that
            // LoadPage draws the carried values.
            var nextPage = _pages[nextIndex];
            nextPage.CropLeft = _currentPage.CropLeft; nextPage.CropRight = _currentPage.CropRight;
            nextPage.CropTop = _currentPage.CropTop; nextPage.CropBottom = _currentPage.CropBottom;
            nextPage.SplitRatio = _currentPage.SplitRatio; nextPage.IsSinglePage = _currentPage.IsSinglePage;
            nextPage.Direction = _currentPage.Direction;
            FileListBox.SelectedIndex = nextIndex;
        }
        else MessageBox.Show("最後のページです。", "情報");
    }

    private void ExportPdf_Click(object sender, RoutedEventArgs e)
    {
        if (_pages.Count == 0) return;
        var saveDialog = new SaveFileDialog { Filter = "PDFファイル (*.pdf)|*.pdf" };
        if (saveDialog.ShowDialog() != true) return;

        var tempImages = new List<string>();
        // All options are read once before the loop so every page uses the same settings.
        int qualityVal = (int)QualitySlider.Value;
        // -1 means no resizing; list index 0 or any unlisted index leaves it unchanged.
        int maxWidthLimit = -1;
        if (MaxWidthCombo.SelectedIndex == 1) maxWidthLimit = 1200;
        else if (MaxWidthCombo.SelectedIndex == 2) maxWidthLimit = 1600;
        else if (MaxWidthCombo.SelectedIndex == 3) maxWidthLimit = 2000;

        // An unlisted DPI index keeps 300.
        int dpiVal = 300;
        if (DpiCombo.SelectedIndex == 0) dpiVal = 150; else if (DpiCombo.SelectedIndex == 1) dpiVal = 200;
        else if (DpiCombo.SelectedIndex == 2) dpiVal = 300; else if (DpiCombo.SelectedIndex == 3) dpiVal = 400;

        // Colour is used unless index 1 or 2 is selected.
        OutputMode outMode = OutputMode.Color;
        if (OutputModeCombo.SelectedIndex == 1) outMode = OutputMode.Grayscale;
        else if (OutputModeCombo.SelectedIndex == 2) outMode = OutputMode.Binarize;

        try
        {
            foreach (var pageItem in _pages)
            {
                // Each page is read again from disk and cropped, rotated, converted and resized,
                // then written as a JPEG at the slider's quality. Missing files are skipped.
                if (!File.Exists(pageItem.FilePath)) continue;
                using var srcMat = Cv2.ImRead(pageItem.FilePath, ImreadModes.Color);
                using var cropped = ImageProcessor.CropImage(srcMat, pageItem.CropLeft, pageItem.CropTop, pageItem.CropRight, pageItem.CropBottom);

                if (pageItem.IsSinglePage)
                {
                    using var rotated = ImageProcessor.RotateImage(cropped, pageItem.LeftPageAngle);
                    using var processedL = ImageProcessor.ApplyOutputMode(rotated, outMode);
                    // Cloning when no resize is needed gives resizedL its own Mat, so each using
                    // disposes a separate object.
                    using var resizedL = maxWidthLimit > 0 ? ImageProcessor.ResizeToWidth(processedL, maxWidthLimit) : processedL.Clone();
                    // A GUID name keeps temporary files from colliding within an export or with
                    // other files in the temp folder.
                    string tempL = Path.Combine(Path.GetTempPath(), Guid.NewGuid().ToString() + "_S.jpg");
                    resizedL.SaveImage(tempL, new[] { (int)ImwriteFlags.JpegQuality, qualityVal });
                    tempImages.Add(tempL);
                    continue;
                }

                var (leftMat, rightMat) = ImageProcessor.SplitImage(cropped, pageItem.SplitRatio);
                using var rLeft = ImageProcessor.RotateImage(leftMat, pageItem.LeftPageAngle);
                using var rRight = ImageProcessor.RotateImage(rightMat, pageItem.RightPageAngle);
                // The halves are not under using, so they are disposed by hand once rotation has
                // produced new images.
                leftMat.Dispose(); rightMat.Dispose();

                using var processedLeft = ImageProcessor.ApplyOutputMode(rLeft, outMode);
                using var processedRight = ImageProcessor.ApplyOutputMode(rRight, outMode);
                using var resizedLeft = maxWidthLimit > 0 ? ImageProcessor.ResizeToWidth(processedLeft, maxWidthLimit) : processedLeft.Clone();
                using var resizedRight = maxWidthLimit > 0 ? ImageProcessor.ResizeToWidth(processedRight, maxWidthLimit) : processedRight.Clone();

                string tempLeft = Path.Combine(Path.GetTempPath(), Guid.NewGuid().ToString() + "_L.jpg");
                string tempRight = Path.Combine(Path.GetTempPath(), Guid.NewGuid().ToString() + "_R.jpg");
                int[] encParams = new[] { (int)ImwriteFlags.JpegQuality, qualityVal };
                resizedLeft.SaveImage(tempLeft, encParams);
                resizedRight.SaveImage(tempRight, encParams);

                // Right-to-left mode puts the right half before the left one; the order of
                // tempImages is the page order in the PDF.
                if (RadioRightToLeft.IsChecked == true) { tempImages.Add(tempRight); tempImages.Add(tempLeft); }
                else { tempImages.Add(tempLeft); tempImages.Add(tempRight); }
            }
            // The PDF is built only after every page image has been written; any earlier exception
            // skips it and shows the message instead.
            PdfGenerator.CreatePdfFromImages(tempImages, saveDialog.FileName, dpiVal);
            MessageBox.Show("PDFの書き出しが成功しました。", "完了");
        }
        catch (Exception ex) { MessageBox.Show("エラーが発生しました:\n" + ex.Message, "エラー"); }
        finally
        {
            // The temporary images are deleted whether or not the export succeeded. Deletion
            // errors are ignored so one locked file doesn't stop the rest from being removed or
            // replace the result already shown.
            foreach (var f in tempImages) if (File.Exists(f)) try { File.Delete(f); } catch { }
        }
    }
}
