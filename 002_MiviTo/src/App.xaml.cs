using System.Windows;

#pragma warning disable CA1416 // Validate platform compatibility

namespace MiviTo
{
    /// <summary>
    /// Interaction logic for App.xaml
    /// </summary>
    public partial class App : Application
    {
    }
}
