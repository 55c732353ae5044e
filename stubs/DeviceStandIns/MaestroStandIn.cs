// Stand-in for a Pololu Maestro servo controller speaking the Pololu binary protocol over TCP:
// 0xAA, device number, command, data bytes (7-bit). Each channel keeps target, position (moving at
// its speed), speed and acceleration; the error word keeps its bits until read by Get Errors; the
// script has one subroutine (0) that waits for movement to end.
using System;
using System.Collections.Generic;
using System.Linq;
using System.Net;
using System.Net.Sockets;

namespace DeviceStandIns
{
    public sealed class MaestroStandIn : DeviceStandIn
    {
        private const ushort HomeTarget = 6000;
        private const ushort SerialProtocolError = 1 << 4, ScriptProgramCounterError = 1 << 8;
        private readonly byte _deviceNumber;
        private readonly SimAxis[] _channels;
        private readonly int[] _accelerations;
        private ushort _errors;
        private bool _scriptRunning;

        public MaestroStandIn(IPEndPoint endPoint, byte deviceNumber = 12, int channelCount = 6) : base(endPoint)
        {
            _deviceNumber = deviceNumber;
            _channels = Enumerable.Range(0, channelCount).Select(i => new SimAxis()).ToArray();
            _accelerations = new int[channelCount];
        }

        protected override void Serve(NetworkStream stream)
        {
            int b;
            while ((b = stream.ReadByte()) >= 0)
            {
                if (b != 0xAA) continue;
                var device = stream.ReadByte();
                var command = stream.ReadByte();
                if (device < 0 || command < 0) return;
                var data = new byte[DataLength(command)];
                for (var i = 0; i < data.Length; i++)
                    if ((b = stream.ReadByte()) < 0) return;
                    else data[i] = (byte)b;
                byte[] reply;
                lock (Sync)
                {
                    if (device != _deviceNumber) continue;
                    reply = Execute(command, data);
                }
                if (reply.Length > 0) stream.Write(reply, 0, reply.Length);
            }
        }

        private static int DataLength(int command)
        {
            switch (command)
            {
                case 0x04: case 0x07: case 0x09: return 3;
                case 0x10: case 0x27: return 1;
                default: return 0;
            }
        }

        private byte[] Execute(int command, byte[] data)
        {
            if (data.Any(d => d > 0x7F) || data.Length > 0 && command != 0x27 && data[0] >= _channels.Length)
            {
                _errors |= SerialProtocolError;
                return new byte[0];
            }
            var value = data.Length == 3 ? data[1] | data[2] << 7 : 0;
            switch (command)
            {
                case 0x04: // set target (quarter-microseconds)
                    _channels[data[0]].MoveTo(value);
                    return new byte[0];
                case 0x07: // set speed (0.25 us per 10 ms; 0 = unlimited)
                    _channels[data[0]].Speed = value * 100;
                    return new byte[0];
                case 0x09: // set acceleration
                    _accelerations[data[0]] = value;
                    return new byte[0];
                case 0x10: // get position
                    return Word((int)_channels[data[0]].Position);
                case 0x13: // get moving state
                    return new[] { (byte)(_channels.Any(c => c.Busy) ? 1 : 0) };
                case 0x21: // get errors, which clears them
                    var errors = Word(_errors);
                    _errors = 0;
                    return errors;
                case 0x22: // go home
                    foreach (var channel in _channels) channel.MoveTo(HomeTarget);
                    return new byte[0];
                case 0x24: // stop script
                    _scriptRunning = false;
                    return new byte[0];
                case 0x27: // restart script at subroutine
                    if (data[0] != 0) _errors |= ScriptProgramCounterError;
                    _scriptRunning = data[0] == 0;
                    return new byte[0];
                case 0x2E: // get script status: 0x00 running, 0x01 stopped
                    _scriptRunning = _scriptRunning && _channels.Any(c => c.Busy);
                    return new[] { (byte)(_scriptRunning ? 0 : 1) };
                default:
                    _errors |= SerialProtocolError;
                    return new byte[0];
            }
        }

        private static byte[] Word(int value) => new[] { (byte)(value & 0xFF), (byte)(value >> 8 & 0xFF) };
    }
}
