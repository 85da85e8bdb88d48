using System.Windows;

namespace WifiAdaptorSetup;

/// <summary>
/// Interaction logic for App.xaml
/// </summary>
public partial class App : Application
{
}
