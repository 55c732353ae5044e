// Starts the single-cell tool stand-in, powered on:
//   mono SingleCellTool.exe http://127.0.0.1:PORT/ [CAMERA_IMAGE]
// CAMERA_IMAGE is the file the tool camera answers with. It runs until killed.
using System;
using System.Threading;

namespace SingleCellTool
{
    public static class Program
    {
        public static int Main(string[] args)
        {
            if (args.Length < 1)
            {
                Console.Error.WriteLine("usage: SingleCellTool http://127.0.0.1:PORT/ [CAMERA_IMAGE]");
                return 2;
            }
            using (var tool = new ToolServer(args[0]) { Powered = true, CameraImagePath = args.Length > 1 ? args[1] : null })
            {
                Console.WriteLine("single-cell tool stand-in on " + args[0]);
                Thread.Sleep(Timeout.Infinite);
            }
            return 0;
        }
    }
}
