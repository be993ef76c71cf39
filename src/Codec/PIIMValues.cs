/*
 * Gathers string values for adaptive sizes and modes, marker symbols, font styles, color scale
 * modes, underlying or superimposed placement, yes and no, subtraction modes and the keywords
 * NONE, AVG, LIN and LOG, as constants in a struct without instance fields.
 */
namespace Zentevik.EvvaVex.Private.Viewing.DisplayAdapter.Codec
{
    public struct PIIMValues
    {
        #region Adaptive
        /// <summary>
        /// The value has a space where the identifier has an underscore, so it cannot be rebuilt
        /// from the constant's name.
        /// </summary>
        public const string EXTRA_SMALL = "EXTRA SMALL";
        public const string SMALL = "SMALL";
        public const string MEDIUM = "MEDIUM";
        public const string LARGE = "LARGE";
        public const string NONADAPTIVE = "NONADAPTIVE";
        public const string CONTRASTADAPTIVE = "CONTRASTADAPTIVE";
        public const string B_ADAPTIVE = "B_ADAPTIVE";
        public const string CB_ADAPTIVE = "CB_ADAPTIVE";
        public const string DIFFWEIGHTED = "DIFFWEIGHTED";
        #endregion

        #region Marker symb
        /// <summary>
        /// Mixed case, unlike NONE below; the two differ only in case and do not compare equal with
        /// ordinary string equality.
        /// </summary>
        public const string None = "None";
        public const string Dot = "Dot";
        public const string Square = "Square";
        public const string Triangle = "Triangle";
        public const string Diamond = "Diamond";
        public const string Box = "Box";
        public const string Cross = "Cross";
        public const string ClosedCross = "ClosedCross";
        public const string Ring = "Ring";
        #endregion

        #region fonts
        public const string BOLD = "BOLD";
        public const string ITALIC = "ITALIC";
        public const string UNDERLINE = "UNDERLINE";
        /// <summary>
        /// Combined styles are single words with no separator, so each combination is its own
        /// value.
        /// </summary>
        public const string BOLDITALIC = "BOLDITALIC";
        public const string BOLDUNDERLINE = "BOLDUNDERLINE";
        public const string ITALICUNDERLINE = "ITALICUNDERLINE";
        public const string BOLDITALICUNDERLINE = "BOLDITALICUNDERLINE";
        #endregion
        /// <summary>
        /// The values are only the mode names, without the identifier's prefix.
        /// </summary>
        public const string COLORSCALE_MODE_RGB = "RGB";
        public const string COLORSCALE_MODE_HLS = "HLS";

        public const string UNDERLYING = "UNDERLYING";
        public const string SUPERIMPOSED = "SUPERIMPOSED";

        public const string YES = "YES";
        public const string NO = "NO";
        public const string NORMALSUBTRACTION = "NORMALSUBTRACTION";
        public const string RUNSUBTRACTION = "RUNSUBTRACTION";
        public const string NONE = "NONE";
        public const string AVG = "AVG";
        public const string LIN = "LIN";
        public const string LOG = "LOG";
    }
}
