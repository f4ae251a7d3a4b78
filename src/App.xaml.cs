using System.Windows;

namespace BookScannerUtility;

/// <summary>
/// Interaction logic for App.xaml
/// </summary>
public partial class App : Application
{
}
