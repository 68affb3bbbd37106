namespace SquirrelDownloadInstaller
{
    public partial class App : System.Windows.Application{}
}
