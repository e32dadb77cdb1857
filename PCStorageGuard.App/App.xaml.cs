namespace PCStorageGuard.App;

public partial class App : System.Windows.Application
{
}
