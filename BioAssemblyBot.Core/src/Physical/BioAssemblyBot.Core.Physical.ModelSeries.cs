/*
 * Machine model series, marked Serializable; most members carry a numeric Description, Undefined,
 * QuaviDexBasic and Series200UL carry none, and two members share 202.
 */
using System;
using System.ComponentModel;

namespace BioAssemblyBot.Core.Physical
{
    [Serializable]
    public enum ModelSeries
    {
        Undefined,

        [Description("400")]
        Series400,

        QuaviDexBasic,

        [Description("200")]
        Series200,

        [Description("201")]
        Series200ClickWell,

        [Description("500")]
        Series500,

        [Description("202")]
        SeriesQuaviDexLink,

        Series200UL,

        [Description("202")]
        SeriesQuaviDexLinkLayoutA,

        [Description("203")]
        SeriesQuaviDexLinkLayoutB,
    }
}
