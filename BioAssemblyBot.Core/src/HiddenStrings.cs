// The obfuscator's string tables (o.aff, o._<id>, R.S, StringTable.Get): their texts are lost.
// Each lookup gives back its own key unchanged; nothing is decoded.
namespace BioAssemblyBot.Core
{
    internal static class o
    {
        internal static string aff(int key) { return key.ToString(); }
        internal const string _1b108f98b1c044838d42d311fdcb675f = "_1b108f98b1c044838d42d311fdcb675f";
        internal const string _274ce17cb7314ee298da0a763543b8c1 = "_274ce17cb7314ee298da0a763543b8c1";
        internal const string _42d70c0aff5f4d819f520cf88d348563 = "_42d70c0aff5f4d819f520cf88d348563";
        internal const string _57914ba1203e49e1b02f07ba7d699d0e = "_57914ba1203e49e1b02f07ba7d699d0e";
        internal const string _918b86126b1740c2ac0853cf99c97502 = "_918b86126b1740c2ac0853cf99c97502";
        internal const string _c416259b35ed4051956efe802480b49d = "_c416259b35ed4051956efe802480b49d";
    }

    internal static class R
    {
        internal static string S(string key) { return key; }
    }

    internal static class StringTable
    {
        internal static string Get(int key) { return key.ToString(); }
    }
}
