/*
 * Windows service host whose lifetime drives an ApiServer: OnStart creates and initializes a new
 * server, OnStop stops it, and TestStartupAndStop runs the same pair from a console.
 */
using System;
using System.ComponentModel;
using System.ServiceProcess;

namespace BrameVo
{
    public class BrameVo : ServiceBase
    {
        ApiServer apiServer;
        private IContainer components = null;

        public BrameVo()
        {
            InitializeComponent();
        }

        internal void TestStartupAndStop(string[] args)
        {
            this.OnStart(args);
            // Blocks until a line is read from the console, keeping the server running between
            // start and stop.
            Console.ReadLine();
            this.OnStop();
        }

        protected override void OnStart(string[] args)
        {
            apiServer = new ApiServer();
            apiServer.ServerInit();
        }

        protected override void OnStop()
        {
            apiServer.Stop();
        }

        protected override void Dispose(bool disposing)
        {
            if (disposing && (components != null))
            {
                components.Dispose();
            }
            base.Dispose(disposing);
        }

        private void InitializeComponent()
        {
            this.ServiceName = "BrameVo";
        }
    }
}
