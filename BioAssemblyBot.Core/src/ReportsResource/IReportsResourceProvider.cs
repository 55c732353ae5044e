/*
 * Fetches single-cell report files as streams: a stage camera image by file name, and general,
 * impedance and pump-pressure logs by workflow id and file name. Each call takes an
 * ISingleCellProvider as an argument.
 */
using BioAssemblyBot.Core.SingleCell;
using System.IO;
using System.Threading.Tasks;

namespace BioAssemblyBot.Core.ReportsResource
{
    public interface IReportsResourceProvider
    {
        Task<Stream> GetSingleCellStageCameraImageAsync(ISingleCellProvider singleCellProvider, string filename);
        Task<Stream> GetSingleCellLogAsync(ISingleCellProvider singleCellProvider, string singleCellWorkflowId, string filename);
        Task<Stream> GetSingleCellImpedanceLogAsync(ISingleCellProvider singleCellProvider, string singleCellWorkflowId, string filename);
        Task<Stream> GetSingleCellPumpPressureLogAsync(ISingleCellProvider singleCellProvider, string singleCellWorkflowId, string filename);
    }
}
