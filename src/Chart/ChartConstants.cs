/*
 * Gathers chart layer names with their numeric levels, the tick text height and tick size given as
 * fractions, and a default resolution value, all as compile-time constants in a struct without
 * instance fields.
 */
namespace Zentevik.EvvaVex.Private.Viewing.DisplayAdapter.Chart
{
    /// <summary>
    /// these constants are defined here because not defined anywhere else
    /// </summary>
    public struct ChartConstants
    {
        /// <summary>
        /// Each layer name is paired with a level, and the levels rise by one from 200 to 204.
        /// </summary>
        public const string CHART_LAYER = "ChartLayer";
        public const int CHART_LAYER_LEVEL = 200;
        public const string GRID_LAYER = "ChartGridLayer";
        public const int GRID_LAYER_LEVEL = 201;
        public const string FUNCTION_LAYER = "ChartFunctionLayer";
        public const int FUNCTION_LAYER_LEVEL = 202;
        public const string AXIS_LAYER = "ChartAxisLayer";
        public const int AXIS_LAYER_LEVEL = 203;
        public const string ANNOTATION_LAYER = "ChartAnnotationLayer";
        public const int ANNOTATION_LAYER_LEVEL = 204;
        public const float TICK_TEXT_HEIGHT = 1.0f/26.0f;
        public const float TICK_SIZE = 1.0f / 196.0f;
        public const int DefaultResolutionGuess = 256;
    }
}
