/*
 * Injection run modes; implicit numbering makes InjectAll the zero default.
 */
namespace BioAssemblyBot.Core.Orchestration.Inject
{
    public enum InjectionSetMode
    {
        InjectAll,
        InjectOne,
        TestAll,
        TestOne,
        CradleApproach,
        CradleDepart,
        StopAtInsertionPoint
    }
}
