/*
 * Holds a pack-wide version string and the plugin identifiers of the twelve profession plugins;
 * the blacksmithing and building entries match the Guid constants those plugins declare.
 */
namespace SolsaNor
{
    public static class Pack
    {
        public const string Version = "1.2.4";

        public static readonly string[] Guids = new[]
        {
            "fentetor.vargheim.blacksmithing",
            "fentetor.vargheim.building",
            "fentetor.vargheim.cooking",
            "fentetor.vargheim.exploration",
            "fentetor.vargheim.farming",
            "fentetor.vargheim.fishing",
            "fentetor.vargheim.lumberjacking",
            "fentetor.vargheim.mining",
            "fentetor.vargheim.mysticcrafting",
            "fentetor.vargheim.ranching",
            "fentetor.vargheim.sailing",
            "fentetor.vargheim.weaponsmithing"
        };
    }
}
