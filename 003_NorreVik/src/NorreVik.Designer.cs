namespace NorreVik
{
    public partial class NorreVik : System.ServiceProcess.ServiceBase
    {
        private const int intRestartInterval = 10000;
        private const int RegOpenKeyFixNumberDivideBy1000 = 30;
        private const int count6000mils = 60000;
    }
}
