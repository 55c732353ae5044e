/*
 * Extends IStage with a mutable list of inserts and a power switch that returns a bool.
 */
using BioAssemblyBot.Core.Physical.ModularStage.Insert;
using System.Collections.Generic;

namespace BioAssemblyBot.Core.Physical.ModularStage
{
    public interface IModularStage : IStage
    {
        List<IModularStageInsert> Inserts { get; }

        bool SetModularStagePower(bool on);
    }
}
