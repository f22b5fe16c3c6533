// T-Bird 2 constants used when cal arrays are defaulted.
// The values below are PLACEHOLDERS: plain round numbers chosen for this project, not measured or
// published figures for any instrument. Replace them with the real ones when they are known.

namespace T_Bird2
{
    public static class TBird2Const
    {
        /// <summary>
        /// Default swept path amplitude correction at path attenuation 0, in mdB. Placeholder value.
        /// </summary>
        public static readonly double IL_DEFAULT_VAL = 10000.0;

        /// <summary>
        /// Insertion loss added by each path attenuator step, in mdB; the default for path attenuation
        /// n is IL_DEFAULT_VAL - n * IL_PER_14D_STEP. Placeholder value.
        /// </summary>
        public static readonly double IL_PER_14D_STEP = 1000.0;
    }
}
