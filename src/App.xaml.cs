using System.Windows;
using Velopack;

namespace ZalleNix;

public sealed partial class App : Application
{
    public App()
    {
        // Velopack musi ruszyć przed pierwszym oknem: obsługuje instalację i zastosowanie aktualizacji.
        VelopackApp.Build().Run();
    }
}
