/*
 * Entry point: in an interactive session BrameVo runs in the console until a line is read;
 * otherwise the service control manager hosts it through ServiceBase.Run.
 */
using System;
using System.ServiceProcess;

namespace BrameVo
{
    static class Program
    {
        /// <summary>
        /// 應用程式的主要進入點。
        /// </summary>
        static void Main(string[] args)
        {
            if (Environment.UserInteractive)
            {
                BrameVo service = new BrameVo();
                service.TestStartupAndStop(args);
            }
            else
            {
                ServiceBase.Run(new ServiceBase[] {
                new BrameVo()
                });
            }
        }
    }
}
