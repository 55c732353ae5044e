// Starts the tissue gripper / inference stand-in on 127.0.0.1 until Enter or end of input:
// mono TissueGripperServer.exe [port, default 5040]. The tissue-assembly configuration's TissueGripperServiceBaseUri and
// TissueAssemblyInferenceServiceBaseUri both point at http://127.0.0.1:<port>/.
using System;
using System.Threading;

namespace TissueGripperServer
{
    public static class Program
    {
        public static void Main(string[] args)
        {
            using (var gripper = new TissueGripper(args.Length > 0 ? int.Parse(args[0]) : 5040))
            {
                Console.WriteLine("tissue gripper and inference stand-in on {0}", gripper.BaseUri);
                if (Console.In.ReadLine() == null)
                    Thread.Sleep(Timeout.Infinite);
            }
        }
    }
}
