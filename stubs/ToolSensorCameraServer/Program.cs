// Starts the tool-sensor camera service stand-in:
//   mono ToolSensorCameraServer.exe http://127.0.0.1:PORT/ WIDTH HEIGHT [IMAGE_DIR]
// IMAGE_DIR holds camera0/ and camera1/ with the frames (default: ESCAPI_IMAGES). It runs until killed.
using System;
using System.Threading;

namespace ToolSensorCameraServer
{
    public static class Program
    {
        public static int Main(string[] args)
        {
            if (args.Length < 3)
            {
                Console.Error.WriteLine("usage: ToolSensorCameraServer http://127.0.0.1:PORT/ WIDTH HEIGHT [IMAGE_DIR]");
                return 2;
            }
            if (args.Length > 3) Environment.SetEnvironmentVariable("ESCAPI_IMAGES", args[3]);
            using (new CameraServer(args[0], int.Parse(args[1]), int.Parse(args[2])))
            {
                Console.WriteLine("tool-sensor camera stand-in on " + args[0]);
                Thread.Sleep(Timeout.Infinite);
            }
            return 0;
        }
    }
}
