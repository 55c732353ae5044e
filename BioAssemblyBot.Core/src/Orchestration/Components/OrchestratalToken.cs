/*
 * Identifies one submitted orchestration tree and collects its outcome. Conductor sets Result,
 * FinishTime and FailureReasons when the run completes and then calls InvokeTokenComplete.
 * FlattenOrchestrations lists the root and all of its children and siblings in depth-first order.
 */
using System;

using System.Collections.Generic;

using System.Linq;

using System.Reflection;

using BioAssemblyBot.Core.Orchestration.Calibration;

using BioAssemblyBot.Core.Orchestration.Interfaces;

using BioAssemblyBot.Core.Orchestration.Lights;

using log4net;



namespace BioAssemblyBot.Core.Orchestration.Components;



/// <summary>
/// The KnownType list names concrete orchestration types so the interface-typed Orchestration
/// member can be serialized as those types.
/// </summary>
[System.Runtime.Serialization.DataContract]

[System.Runtime.Serialization.KnownType(typeof(OrchestratalToken))]

[System.Runtime.Serialization.KnownType(typeof(ToggleLightOrchestration))]

[System.Runtime.Serialization.KnownType(typeof(SetAirPressureOrchestration))]

[System.Runtime.Serialization.KnownType(typeof(GetAirPressureOrchestration))]

public sealed class OrchestratalToken : IOrchestrationToken

{

    private static readonly ILog _log = LogManager.GetLogger(MethodBase.GetCurrentMethod().DeclaringType);



    [System.Runtime.Serialization.DataMember]

    public Guid ID { get; private set; }

    [System.Runtime.Serialization.DataMember]

    public IOrchestration Orchestration { get; private set; }



    [System.Runtime.Serialization.DataMember]

    public DateTime StartTime { get; private set; }



    [System.Runtime.Serialization.DataMember]

    public DateTime FinishTime { get; set; }



    [System.Runtime.Serialization.DataMember]

    public OrchestratalStatus Result { get; set; }



    /// <summary>
    /// Not a DataMember, so failure reasons are not serialized with the token.
    /// </summary>
    public List<OrchestrationException> FailureReasons { get; set; }



    public string FailureReasonsString

    {

        get

        {

            if (FailureReasons == null)

            {

                return string.Empty;

            }



            if (FailureReasons.Count <= 0)

            {

                return string.Empty;

            }



            // With reasons A and B, this returns two newlines, then "A\rB"; an empty or null list
            // returns an empty string.
            return Environment.NewLine + Environment.NewLine + string.Join("\r", FailureReasons.Select(x => x.ToString()));

        }

    }



    public OrchestratalToken(IOrchestration orchestration)

    {

        ID = Guid.NewGuid();

        Orchestration = orchestration;

        // This is the construction time of the token, not the time Conductor starts the
        // orchestration.
        StartTime = DateTime.Now;

        FailureReasons = new List<OrchestrationException>();

    }



    public event EventHandler OnTokenComplete;

    /// <summary>
    /// Errors from raising OnTokenComplete are logged, written to the console, then rethrown to the
    /// caller, which is Conductor's completion handler.
    /// </summary>
    public void InvokeTokenComplete()

    {

        try

        {

            global::BioAssemblyBot.Core.Utilities.HandleBeginInvoke(this, OnTokenComplete);

        }

        catch (Exception e)

        {

            _log.Error($"Error in invoking handle- {e}, {e.StackTrace}");

            Console.WriteLine(e);

            throw;

        }

    }



    /// <summary>
    /// Pre-order walk: each node is added, then its Child subtree, then the loop moves to
    /// NextSibling. For A with child B, where B has sibling C and A has sibling D, the list is A,
    /// B, C, D. Recursion depth grows only with child nesting; siblings are handled by the loop.
    /// </summary>
    private static void FlattenOrchestration(IOrchestration orchestration,

        ICollection<IOrchestration> flatOrchestrationList)

    {

        while (true)

        {

            flatOrchestrationList.Add(orchestration);

            if (orchestration.Child != null)

            {

                FlattenOrchestration(orchestration.Child, flatOrchestrationList);

            }



            if (orchestration.NextSibling == null)

            {

                break;

            }



            orchestration = orchestration.NextSibling;

        }

    }



    public IOrchestration[] FlattenOrchestrations()

    {

        if (Orchestration == null)

        {

            return Array.Empty<IOrchestration>();

        }



        var orchestrationList = new List<IOrchestration>();

        FlattenOrchestration(Orchestration, orchestrationList);

        return orchestrationList.ToArray();

    }

}
