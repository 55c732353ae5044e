/*
 * Describes a stage insert by a settable Guid and type, plus a read-only power-on delay in
 * milliseconds.
 */
using System;

namespace BioAssemblyBot.Core.Physical.ModularStage.Insert
{
    #region Using Directives
    #endregion
    public interface IModularStageInsert
    {
        Guid Id { get; set; }

        ModularStageInsertType InsertType { get; set; }

        int PowerOnDelayTimeMs { get; }
    }
}
