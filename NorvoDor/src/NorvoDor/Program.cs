/*
 * Hands a MainService instance to the Windows service control manager and blocks until the service
 * stops.
 */
using System.ServiceProcess;

namespace NorvoDor
{
    static class Program
    {
        static void Main()
        {
            ServiceBase.Run(new MainService());
        }
    }
}
