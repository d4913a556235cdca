using System.Windows;

namespace IxtaNo;

/// <summary>
/// Interaction logic for App.xaml
/// </summary>
public partial class App : Application
{
}
