using System;
using CALBETOR.Core.Geometry;

namespace BioAssemblyBot.Core.Physical
{
    public sealed class MeasureToolTipCompletedEventArgs : EventArgs
    {
        private readonly bool _isError;
        private readonly Exception _exception;
        private readonly Point3d _tipOffset;

        public MeasureToolTipCompletedEventArgs(Point3d tipOffset)
        {
            _isError = false;
            _exception = null;
            _tipOffset = tipOffset ?? throw new ArgumentNullException(nameof(tipOffset));
        }

        public MeasureToolTipCompletedEventArgs(Exception ex)
        {
            _isError = true;
            _exception = ex;
            _tipOffset = null;
        }

        public bool IsError => _isError;
        public Exception Exception => _exception;
        public Point3d TipOffset => _tipOffset;
    }

    public sealed class MeasureToolTipResult
    {
        bool _isError;
        Exception _exception;
        Point3d _tipOffset;
        public MeasureToolTipResult(){}
        public bool IsError { get => _isError; set => _isError = value; }
        public Exception Exception { get => _exception; set => _exception = value; }
        public Point3d TipOffset { get => _tipOffset; set => _tipOffset = value; }
    }
}
