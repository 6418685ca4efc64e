using System.Windows;

namespace Solneza.Transfer.App;

public partial class App : Application
{
    // La fenêtre est ouverte ici : un StartupUri relatif partirait de la racine du projet, pas de src/.
    protected override void OnStartup(StartupEventArgs e)
    {
        base.OnStartup(e);
        new SplashWindow().Show();
    }
}
