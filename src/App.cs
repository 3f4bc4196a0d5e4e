namespace KingSetup
{
    /// <summary>
    /// Interaction logic for App.xaml
    /// </summary>
    /// <seealso cref="global::System.Windows.Application" />
    public partial class App : global::System.Windows.Application
    {
    }
}
