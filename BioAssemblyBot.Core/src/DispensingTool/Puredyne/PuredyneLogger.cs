/*
 * Bridges Microsoft.Extensions.Logging calls made on behalf of an EzStepperController into a
 * log4net ILog. Every level reports enabled. Log maps Trace and Debug to Debug, Information to
 * Info, Warning to Warn, and Error and Critical to Error, and drops None.
 */
using System;
using Microsoft.Extensions.Logging;
using Calbetor.Hardware.MotorController.Devices.AllMotion;
using log4net;

namespace BioAssemblyBot.Core.DispensingTool.Puredyne
{
    public sealed class PuredyneLogger : ILogger<EzStepperController>
    {
        private readonly ILog _log;
        public PuredyneLogger(ILog log)
        {
            // A null log is rejected here, so Log never has to check it.
            _log = log ?? throw new ArgumentNullException("log");
        }
        public IDisposable BeginScope<TState>(TState state)
        {
            // Scopes are not supported, so no scope object is returned.
            return null;
        }
        public bool IsEnabled(LogLevel logLevel)
        {
            return true;
        }
        public void Log<TState>(LogLevel logLevel, EventId eventId,
            TState state, Exception exception,
            Func<TState, Exception, string> formatter)
        {
            // Only the formatter's text reaches log4net; the exception object goes to the
            // formatter, not to the ILog call.
            switch (logLevel)
            {
                case LogLevel.Trace:
                case LogLevel.Debug:
                    _log.Debug(formatter(state, exception));
                    break;
                case LogLevel.Information:
                    _log.Info(formatter(state, exception));
                    break;
                case LogLevel.Warning:
                    _log.Warn(formatter(state, exception));
                    break;
                case LogLevel.Error:
                case LogLevel.Critical:
                    _log.Error(formatter(state, exception));
                    break;
                case LogLevel.None:
                    break;
            }
        }
    }
}
