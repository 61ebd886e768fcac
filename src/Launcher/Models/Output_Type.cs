/*
 * Output modes, stored as ints in instance settings and cast to this enum; values run from 0 in
 * declaration order.
 */
namespace Launcher.Models
{
    public enum Output_Type
    {
        HMD_STEAMVR,
        HMD_OPENXR,
        CAVE_QB,
        CAVE_ANAGLYPH,
        CAVE_VIOSO,
        CAVE_SBS_HALF,
        CAVE_SBS_FULL,
        CAVE_TD_HALF,
        CAVE_TD_FULL,
        DOME_VIOSO,
        DOME_MASTER,
        MONO,
        GLOBAL_ASD,
        SMR,
        /// <summary>
        /// TranslatorSettings.Save treats these seven STEREO_ members as stereo output.
        /// </summary>
        STEREO_SBS_HALF,
        STEREO_SBS_FULL,
        STEREO_TD_HALF,
        STEREO_TD_FULL,
        STEREO_QB,
        STEREO_ANAGLYPH,
        STEREO_SMR,
        XCave
    }
}
