using System.Windows;

namespace Seltavio;

public partial class App : Application
{
}
