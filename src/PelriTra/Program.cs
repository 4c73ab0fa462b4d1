/*
 * Runs a new PelriTra service under the service control manager through ServiceBase.Run.
 */
using System.ServiceProcess;

namespace PelriTra
{
    static class Program
    {
        static void Main()
        {
            ServiceBase.Run(new PelriTra());
        }
    }
}
