/*
 * Hands one LogoffService instance to the service control manager, which then calls its start,
 * stop and session handlers.
 */
using System.ServiceProcess;

namespace LogoffService
{
    static class Program
    {
        /// <summary>
        /// アプリケーションのメイン エントリ ポイントです。
        /// </summary>
        static void Main()
        {
            ServiceBase[] ServicesToRun;
            ServicesToRun = new ServiceBase[]
            {
                new LogoffService()
            };
            ServiceBase.Run(ServicesToRun);
        }
    }
}
