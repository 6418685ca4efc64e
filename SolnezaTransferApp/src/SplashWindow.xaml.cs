/*
 * Shows a splash window that waits briefly after loading, then opens the main window and closes
 * itself.
 */
using System.Threading.Tasks;
using System.Windows;
using System.Windows.Media.Animation;

namespace Solneza.Transfer.App;

public partial class SplashWindow : Window
{
    public SplashWindow()
    {
        InitializeComponent();
        // The awaited delay keeps the UI thread free while waiting 1400 ms after load.
        Loaded += async (_, _) => { await Task.Delay(1400); new MainWindow().Show(); Close(); };
    }
}
