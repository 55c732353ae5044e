// Starts the single-cell stage stand-in (camera and detection services on one address):
//   mono SingleCellStage.exe http://127.0.0.1:PORT/ IMAGE_DIR
// IMAGE_DIR holds the stage camera frames (png/jpg/bmp), served in turn. It runs until killed.
using System;
using System.Threading;

namespace SingleCellStage
{
    public static class Program
    {
        public static int Main(string[] args)
        {
            if (args.Length < 2)
            {
                Console.Error.WriteLine("usage: SingleCellStage http://127.0.0.1:PORT/ IMAGE_DIR");
                return 2;
            }
            using (new StageServer(args[0], args[1]))
            {
                Console.WriteLine("single-cell stage stand-in on " + args[0]);
                Thread.Sleep(Timeout.Infinite);
            }
            return 0;
        }
    }
}
