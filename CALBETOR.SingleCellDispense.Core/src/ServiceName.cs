/*
 * Names four services, numbered zero to three in declaration order.
 */
namespace CALBETOR.SingleCellDispense.Core
{
    public enum ServiceName
    { 
        TTPVENTUS = 0,
        DISPENSE = 1,
        SINGLECELL = 2,
        SSH = 3,
    }
}
